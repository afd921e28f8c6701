/*
 * Wraps one playback handle from the shared audio system and exposes its duration, playhead, pause
 * state and speed. Load creates the playback as a non-looping, non-auto-destroyed stream and
 * starts it at once, replacing whatever Handle held before. Because the playback is created with
 * ManuallyUpdate, Update has to be called regularly to advance it.
 */
using Nucleus.Common;
using Nucleus.Common.Audio;

namespace CloneDash.Common.Game;
/// <summary>
/// Right now, this streams a single audio sample.
/// </summary>
public class MusicComponent {
	public AudioPlaybackHandle Handle = AudioPlaybackHandle.Null;
	public double Duration => CommonDependencies.audiosystem.GetPlaybackDuration(ref Handle);
	public bool IsComplete => CommonDependencies.audiosystem.IsPlaybackComplete(ref Handle);
	public bool IsPaused => CommonDependencies.audiosystem.IsPlaybackPaused(ref Handle);
	public double GetPlayhead () {
		double playhead = 0;
		CommonDependencies.audiosystem.GetSoundPlayhead(ref Handle, ref playhead);
		return playhead;
	}
	public double GetSpeed () => Speed;
	public bool IsValid () => Handle.IsValid();
	public void Load (IAudioClip clip) {
		AudioPlaybackSettings settings = AudioPlaybackSettings.Unaltered;
		settings.Looping = false;
		settings.ManuallyUpdate = true;
		settings.DoNotAutoDestroy = true;
		settings.Stream = true;
		Handle = CommonDependencies.audiosystem.CreatePlayback(clip, ref settings);
		CommonDependencies.audiosystem.PlaySound(ref Handle);
	}
	public void Pause () {
		CommonDependencies.audiosystem.PauseSound(ref Handle);
	}
	public void Resume () {
		CommonDependencies.audiosystem.ResumeSound(ref Handle);
	}
	public void SeekTo (double time) {
		// Seeks below 0.06, for example 0.05, restart the sound rather than setting the playhead.
		if (time < 0.06f) {
			CommonDependencies.audiosystem.RestartSound(ref Handle);
			return;
		}
		CommonDependencies.audiosystem.SetSoundPlayhead(ref Handle, time);
	}
	public void SetSpeed (double speed) {
		// Speed is cached here because GetSpeed reads this field and not the audio system; the
		// pitch control receives it as a float.
		Speed = speed;
		CommonDependencies.audiosystem.SetSoundPitchControl(ref Handle, (float)speed);
	}

	public void Update () {
		CommonDependencies.audiosystem.UpdatePlayback(ref Handle);
	}

	double Speed = 1;
}
