/*
 * The player's timing offsets, kept between runs: how much later than the music the notes are
 * drawn, and how much later they are judged.
 */
using Nucleus;
using Nucleus.Commands;

namespace CloneDash.Settings;

[MarkForStaticConstruction]
public static class InputSettings
{
	public static readonly ConVar visualoffset = new("visualoffset", "0", FCvar.Archive, "Seconds the notes are drawn later than the music (below 0: earlier).");
	public static readonly ConVar judgementoffset = new("judgementoffset", "0", FCvar.Archive, "Seconds the notes are judged later than the music (below 0: earlier).");

	public static double VisualOffset => visualoffset.GetDouble();
	public static double JudgementOffset => judgementoffset.GetDouble();
}
