/*
 * Stand-in for the engine: a sound as loaded from a game's files, held encoded (e.g. a WAV file's
 * bytes) with its file type, for the audio system to decode.
 */
using Nucleus.Commands;

namespace Nucleus.Common.Audio;

public interface IAudioClip
{
	/// <summary>The file type with its dot, e.g. ".wav".</summary>
	string FileType { get; }
	ReadOnlyMemory<byte> Data { get; }
	/// <summary>The ConVar whose value (0..1) scales this clip's volume, if any.</summary>
	ConVar? VolumeConVar { get; }
	void BindVolumeToConVar(ConVar convar);
}

public sealed class MemoryAudioClip(string fileType, ReadOnlyMemory<byte> data) : IAudioClip
{
	public string FileType { get; } = fileType;
	public ReadOnlyMemory<byte> Data { get; } = data;
	public ConVar? VolumeConVar { get; private set; }

	public void BindVolumeToConVar(ConVar convar) => VolumeConVar = convar;
}

public static class AudioClipExtensions
{
	/// <summary>A clip is valid when there is one and it holds data.</summary>
	public static bool IsValid(this IAudioClip? clip) => clip != null && !clip.Data.IsEmpty;
}
