/*
 * Base for gamemodes. Load builds a level, and the level's constructor calls Compose so the
 * gamemode can add its own parts to the container.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Songs;
using Microsoft.Extensions.DependencyInjection;

namespace CloneDash.Common.Game;

public abstract class RhythmGamemode(ICloneDashModProvider provider) : IGamemodeDescriptor {
	public abstract string GetName();
	public abstract string GetID();
	
	public RhythmGameLevel Load(ISongChart chart, RhythmGameLoadParameters parms) {
		return new(this, chart, parms);
	}

	/// <summary>
	/// This runs inside the level's constructor before its services are built, so parts should be
	/// registered here and resolved only inside factories.
	/// </summary>
	protected internal abstract void Compose(RhythmGameLevel level, ServiceCollection parts, ISongChart chart);

	public ICloneDashModProvider GetProvider() => provider;

	public virtual IEnumerable<GamemodeInput> GetInputs() => [];

	public virtual IEnumerable<GamemodeInputSwitch> GetInputSwitches() => [];

	private ICloneDashModProvider provider = provider;
}
