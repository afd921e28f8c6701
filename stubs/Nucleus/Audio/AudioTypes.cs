/*
 * Stand-in for the engine: playback handles and settings, and the audio system's contract.
 */
namespace Nucleus.Common.Audio;

public readonly record struct AudioPlaybackHandle(int ID)
{
	public static AudioPlaybackHandle Null => default;
	public bool IsValid() => ID != 0;
}

public struct AudioPlaybackSettings
{
	public bool Looping;
	/// <summary>The owner calls UpdatePlayback every frame; otherwise the audio system does.</summary>
	public bool ManuallyUpdate;
	/// <summary>The playback stays after it completes, until destroyed.</summary>
	public bool DoNotAutoDestroy;
	public bool Stream;

	public static AudioPlaybackSettings Unaltered => default;
}

public interface IAudioSystem
{
	AudioPlaybackHandle CreatePlayback(IAudioClip clip, ref AudioPlaybackSettings settings);
	AudioPlaybackHandle CreatePlayback(IAudioClip clip, AudioPlaybackSettings settings);
	AudioPlaybackHandle PlaySound(IAudioClip clip);
	AudioPlaybackHandle PlaySound(IAudioClip clip, AudioPlaybackSettings settings);
	void PlaySound(ref AudioPlaybackHandle handle);
	void PauseSound(ref AudioPlaybackHandle handle);
	void ResumeSound(ref AudioPlaybackHandle handle);
	void RestartSound(ref AudioPlaybackHandle handle);
	void DestroyPlayback(ref AudioPlaybackHandle handle);
	void UpdatePlayback(ref AudioPlaybackHandle handle);
	bool IsPlaybackHandleValid(ref AudioPlaybackHandle handle);
	bool IsPlaybackComplete(ref AudioPlaybackHandle handle);
	bool IsPlaybackPaused(ref AudioPlaybackHandle handle);
	double GetPlaybackDuration(ref AudioPlaybackHandle handle);
	void GetSoundPlayhead(ref AudioPlaybackHandle handle, ref double playhead);
	void SetSoundPlayhead(ref AudioPlaybackHandle handle, double playhead);
	void SetSoundPitchControl(ref AudioPlaybackHandle handle, float pitch);
	bool AttachProcessor(ref AudioPlaybackHandle handle, Action<Span<float>, object?> processor, object? state);
}
