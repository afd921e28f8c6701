/*
 * The game's sound volumes (0..1), saved between sessions: the music, the hit sounds and the
 * characters' voices. Clips bind their volume to one of these.
 */
using Nucleus;
using Nucleus.Commands;

namespace CloneDash.Settings;

[MarkForStaticConstruction]
public static class AudioSettings
{
	public static readonly ConVar snd_musicvolume = new("snd_musicvolume", "1", FCvar.Archive, "Music volume.", 0, 1);
	public static readonly ConVar snd_hitvolume = new("snd_hitvolume", "1", FCvar.Archive, "Hit sound volume.", 0, 1);
	public static readonly ConVar snd_voicevolume = new("snd_voicevolume", "1", FCvar.Archive, "Voice volume.", 0, 1);
}
