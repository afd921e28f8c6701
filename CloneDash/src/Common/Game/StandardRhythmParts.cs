/*
 * Registers the result, input and pause parts on a service collection. It gives the input part the
 * key binds and then initializes it, and it hands the pause part to the level's conductor.
 */
namespace CloneDash.Common.Game;

using Microsoft.Extensions.DependencyInjection;
using Nucleus.Engine;

public static class StandardRhythmParts
{
	public static IServiceCollection AddStandardParts(this IServiceCollection parts, RhythmGameLevel level, KeyBindSet binds = null)
	{
		return parts
			.AddPart<ResultComponent>()
			.AddPart<InputComponent>(input =>
			{
				input.Binds = binds;
				input.Initialize();
			})
			.AddPart<PauseComponent>(pause =>
			{
				level.Component<CloneDash.Game.Conductor>().Pause = pause;
			});
	}
}
