/*
 * Stand-in for the engine: a sound as loaded from a game's files, held encoded (e.g. a WAV file's
 * bytes) with its file type, for the audio system to decode.
 */
namespace Nucleus.Common.Audio;

public interface IAudioClip
{
	/// <summary>The file type with its dot, e.g. ".wav".</summary>
	string FileType { get; }
	ReadOnlyMemory<byte> Data { get; }
}

public sealed record MemoryAudioClip(string FileType, ReadOnlyMemory<byte> Data) : IAudioClip;
