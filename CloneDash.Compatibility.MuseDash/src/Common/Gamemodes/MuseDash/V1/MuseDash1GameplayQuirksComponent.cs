/*
 * Holds a level's quirks where every part reads the same value by reference, so a change (an elfin
 * hatching) reaches all of them.
 */
using CloneDash.Common.Game;

namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public class MuseDash1GameplayQuirksComponent : IRhythmGameComponent
{
	public MuseDash1GameplayQuirks Value = new();

	public void Reset() { }
}
