/*
 * Stand-in for the engine: plays audio clips through Raylib music streams once the engine has
 * opened the audio device. Without a device (headless runs, tests) a playback is a clock: its
 * playhead moves by the current level's frame time times its pitch at each update, so timing
 * behaves the same either way. A processor attached to a playback of WAV data is handed the clip's
 * decoded samples (interleaved stereo) as the playhead passes them, with or without a device.
 */
using Nucleus.Common.Audio;
using Raylib_cs;

namespace Nucleus.Audio;

public class RaylibAudioSystem : IAudioSystem
{
	private sealed class Playback
	{
		public required IAudioClip Clip;
		public double Duration;
		public AudioPlaybackSettings Settings;
		public Music? Music;
		public double Playhead;
		public float Pitch = 1;
		public bool Playing;
		public bool Paused;
		public bool Complete;
		public Action<Span<float>, object?>? Processor;
		public object? ProcessorState;
		public float[] Samples = [];
		public int SampleRate;
		/// <summary>Where the processor was last fed up to, in seconds.</summary>
		public double Fed;
	}

	/// <summary>The most samples fed at once: after a jump only the stretch before the playhead is.</summary>
	private const int MAX_FED = 8192;

	private readonly Dictionary<int, Playback> playbacks = [];
	private int nextID = 1;

	/// <summary>True once the engine has opened the audio device.</summary>
	public static bool DeviceOpen { get; internal set; }

	private Playback? Get(ref AudioPlaybackHandle handle) => playbacks.GetValueOrDefault(handle.ID);

	public AudioPlaybackHandle CreatePlayback(IAudioClip clip, ref AudioPlaybackSettings settings)
	{
		Playback playback = new() { Clip = clip, Settings = settings, Duration = WavDuration(clip.Data.Span) };
		if (DeviceOpen)
		{
			Music music = Raylib.LoadMusicStreamFromMemory(clip.FileType, clip.Data.ToArray());
			music.Looping = settings.Looping;
			playback.Music = music;
		}
		int id = nextID++;
		playbacks[id] = playback;
		return new AudioPlaybackHandle(id);
	}

	public AudioPlaybackHandle CreatePlayback(IAudioClip clip, AudioPlaybackSettings settings) => CreatePlayback(clip, ref settings);

	public AudioPlaybackHandle PlaySound(IAudioClip clip) => PlaySound(clip, AudioPlaybackSettings.Unaltered);

	public AudioPlaybackHandle PlaySound(IAudioClip clip, AudioPlaybackSettings settings)
	{
		AudioPlaybackHandle handle = CreatePlayback(clip, ref settings);
		PlaySound(ref handle);
		return handle;
	}

	public void PlaySound(ref AudioPlaybackHandle handle)
	{
		if (Get(ref handle) is not { } playback)
			return;
		playback.Playing = true;
		playback.Paused = false;
		playback.Complete = false;
		if (playback.Music is { } music)
		{
			Raylib.SetMusicVolume(music, (float)(playback.Clip.VolumeConVar?.GetDouble() ?? 1));
			Raylib.PlayMusicStream(music);
		}
	}

	public void PauseSound(ref AudioPlaybackHandle handle)
	{
		if (Get(ref handle) is not { } playback)
			return;
		playback.Paused = true;
		if (playback.Music is { } music)
			Raylib.PauseMusicStream(music);
	}

	public void ResumeSound(ref AudioPlaybackHandle handle)
	{
		if (Get(ref handle) is not { } playback)
			return;
		playback.Paused = false;
		if (playback.Music is { } music)
			Raylib.ResumeMusicStream(music);
	}

	public void RestartSound(ref AudioPlaybackHandle handle)
	{
		if (Get(ref handle) is not { } playback)
			return;
		playback.Playhead = 0;
		if (playback.Music is { } music)
			Raylib.StopMusicStream(music);
		bool paused = playback.Paused;
		PlaySound(ref handle);
		if (paused)
			PauseSound(ref handle);
	}

	public void DestroyPlayback(ref AudioPlaybackHandle handle)
	{
		if (playbacks.Remove(handle.ID, out Playback? playback) && playback.Music is { } music)
			Raylib.UnloadMusicStream(music);
		handle = AudioPlaybackHandle.Null;
	}

	public void UpdatePlayback(ref AudioPlaybackHandle handle)
	{
		if (Get(ref handle) is not { } playback || !playback.Playing || playback.Paused || playback.Complete)
			return;
		if (playback.Music is { } music)
		{
			Raylib.UpdateMusicStream(music);
			playback.Playhead = Raylib.GetMusicTimePlayed(music);
			playback.Complete = !playback.Settings.Looping && !Raylib.IsMusicStreamPlaying(music);
		}
		else
		{
			playback.Playhead += (EngineCore.Level?.RealtimeDelta ?? 0) * playback.Pitch;
			if (playback.Playhead >= playback.Duration)
			{
				if (playback.Settings.Looping)
					playback.Playhead %= Math.Max(playback.Duration, double.Epsilon);
				else
				{
					playback.Playhead = playback.Duration;
					playback.Complete = true;
				}
			}
		}
		Feed(playback);
		if (playback.Complete && !playback.Settings.DoNotAutoDestroy)
			DestroyPlayback(ref handle);
	}

	/// <summary>Hands an attached processor the samples from where it was last fed up to the playhead.</summary>
	private static void Feed(Playback playback)
	{
		if (playback.Processor is not { } processor)
			return;
		int from = (int)(playback.Fed * playback.SampleRate) * 2, to = Math.Min((int)(playback.Playhead * playback.SampleRate) * 2, playback.Samples.Length);
		playback.Fed = playback.Playhead;
		from = Math.Max(from, to - MAX_FED);
		if (to > from)
			processor(playback.Samples.AsSpan(from, to - from), playback.ProcessorState);
	}

	/// <summary>Updates the playbacks that their owners don't update themselves; once a frame.</summary>
	public void UpdateAutomatic()
	{
		foreach (int id in playbacks.Where(p => !p.Value.Settings.ManuallyUpdate).Select(p => p.Key).ToArray())
		{
			AudioPlaybackHandle handle = new(id);
			UpdatePlayback(ref handle);
		}
	}

	public bool IsPlaybackHandleValid(ref AudioPlaybackHandle handle) => playbacks.ContainsKey(handle.ID);
	public bool IsPlaybackComplete(ref AudioPlaybackHandle handle) => Get(ref handle)?.Complete ?? true;
	public bool IsPlaybackPaused(ref AudioPlaybackHandle handle) => Get(ref handle)?.Paused ?? false;

	public double GetPlaybackDuration(ref AudioPlaybackHandle handle) =>
		Get(ref handle) is not { } playback ? 0 : playback.Music is { } music ? Raylib.GetMusicTimeLength(music) : playback.Duration;

	public void GetSoundPlayhead(ref AudioPlaybackHandle handle, ref double playhead)
	{
		if (Get(ref handle) is { } playback)
			playhead = playback.Playhead;
	}

	public void SetSoundPlayhead(ref AudioPlaybackHandle handle, double playhead)
	{
		if (Get(ref handle) is not { } playback)
			return;
		playback.Playhead = Math.Clamp(playhead, 0, GetPlaybackDuration(ref handle));
		playback.Complete = false;
		if (playback.Music is { } music)
			Raylib.SeekMusicStream(music, (float)playback.Playhead);
	}

	public void SetSoundPitchControl(ref AudioPlaybackHandle handle, float pitch)
	{
		if (Get(ref handle) is not { } playback)
			return;
		playback.Pitch = pitch;
		if (playback.Music is { } music)
			Raylib.SetMusicPitch(music, pitch);
	}

	/// <summary>Seconds of audio in RIFF/WAVE data: the data chunk's size over the byte rate; 0 for other data.</summary>
	private static double WavDuration(ReadOnlySpan<byte> wav)
	{
		if (wav.Length < 12 || !wav[..4].SequenceEqual("RIFF"u8) || !wav[8..12].SequenceEqual("WAVE"u8))
			return 0;
		int byteRate = 0;
		for (int at = 12; at + 8 <= wav.Length;)
		{
			ReadOnlySpan<byte> id = wav.Slice(at, 4);
			int size = BitConverter.ToInt32(wav.Slice(at + 4, 4));
			if (id.SequenceEqual("fmt "u8))
				byteRate = BitConverter.ToInt32(wav.Slice(at + 16, 4));
			else if (id.SequenceEqual("data"u8))
				return byteRate > 0 ? (double)size / byteRate : 0;
			at += 8 + size + (size & 1);
		}
		return 0;
	}

	/// <summary>Attaches a processor to a playback of PCM or float WAV data; false for others.</summary>
	public bool AttachProcessor(ref AudioPlaybackHandle handle, Action<Span<float>, object?> processor, object? state)
	{
		if (Get(ref handle) is not { } playback || DecodeWav(playback.Clip.Data.Span, out int rate) is not { } samples)
			return false;
		(playback.Processor, playback.ProcessorState, playback.Samples, playback.SampleRate, playback.Fed) = (processor, state, samples, rate, playback.Playhead);
		return true;
	}

	/// <summary>The samples of RIFF/WAVE data (8, 16 or 32-bit PCM, or 32-bit float) as interleaved stereo in -1..1; null for other data.</summary>
	private static float[]? DecodeWav(ReadOnlySpan<byte> wav, out int rate)
	{
		rate = 0;
		if (wav.Length < 12 || !wav[..4].SequenceEqual("RIFF"u8) || !wav[8..12].SequenceEqual("WAVE"u8))
			return null;
		int format = 0, channels = 0, bits = 0;
		for (int at = 12; at + 8 <= wav.Length;)
		{
			ReadOnlySpan<byte> id = wav.Slice(at, 4);
			int size = BitConverter.ToInt32(wav.Slice(at + 4, 4));
			if (id.SequenceEqual("fmt "u8))
				(format, channels, rate, bits) = (BitConverter.ToInt16(wav.Slice(at + 8, 2)), BitConverter.ToInt16(wav.Slice(at + 10, 2)),
					BitConverter.ToInt32(wav.Slice(at + 12, 4)), BitConverter.ToInt16(wav.Slice(at + 22, 2)));
			else if (id.SequenceEqual("data"u8) && channels > 0 && (format == 1 && bits is 8 or 16 or 32 || format == 3 && bits == 32))
			{
				ReadOnlySpan<byte> data = wav.Slice(at + 8, Math.Min(size, wav.Length - at - 8));
				int width = bits / 8, frames = data.Length / (width * channels);
				float[] samples = new float[frames * 2];
				for (int i = 0; i < samples.Length; i++)
				{
					// A mono frame gives both sides its one sample.
					ReadOnlySpan<byte> b = data.Slice((i / 2 * channels + Math.Min(i % 2, channels - 1)) * width, width);
					samples[i] = format == 3 ? BitConverter.ToSingle(b)
						: bits == 8 ? (b[0] - 128) / 128f
						: bits == 16 ? BitConverter.ToInt16(b) / 32768f
						: BitConverter.ToInt32(b) / 2147483648f;
				}
				return samples;
			}
			at += 8 + size + (size & 1);
		}
		return null;
	}
}
