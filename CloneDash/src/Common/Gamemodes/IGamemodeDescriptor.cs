/*
 * A gamemode descriptor loads a chart into a playable level using the given parameters. It can
 * also expose inputs and input switches, which both default to empty.
 */
namespace CloneDash.Common.Gamemodes;

using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Songs;

using System.Collections.Generic;

using Path = Nucleus.FileSystem.Path;

public interface IGamemodeDescriptor : ICloneDashModDescriptor, ICloneDashModNameID, IUniquelyIdentifiableObject
{
	RhythmGameLevel Load(ISongChart chart, RhythmGameLoadParameters parms);

	public virtual IEnumerable<GamemodeInput> GetInputs() => [];
	public virtual IEnumerable<GamemodeInputSwitch> GetInputSwitches() => [];
}
