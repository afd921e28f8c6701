/*
 * Turns the playing music into 32 smoothed equalizer levels, exposed through BandBuffer. Once a
 * level loads, Capture is attached to the music handle and fills a 2048-sample ring buffer. Think
 * runs Step at a fixed 0.01 s rate. Each Step windows that buffer, runs an in-place FFT, folds the
 * bin magnitudes into bands that widen with frequency, and eases BandBuffer toward them. Capture,
 * Step and Reset share the lock on history.
 */
using System;
using CloneDash.Common.Game;
using Nucleus.Commands;
using Nucleus.Common;
using Nucleus.Common.Audio;
using Nucleus.Core;
using Nucleus.Engine;
using Nucleus.Types;

namespace CloneDash.Game;

[Nucleus.MarkForStaticConstruction]
public class MuseDash1AudioVisualizationComponent : IRhythmGameComponent, IRhythmGameThinker
{
	/// <summary>
	/// Archived console variable, on by default; Think does no work while it is off.
	/// </summary>
	public static readonly ConVar md1_audiovis = new ConVar(
			"md1_audiovis",
			"1",
			FCvar.Archive,
			"Scene equalizer bars follow the music.",
			null,
			null,
			null,
			null);

	public const int BANDS = 32;
	public const float BASE_N = 1.117f;
	public const float DOWN_SPEED = 1.35f;
	/// <summary>
	/// Think advances in 0.01 s steps, at most five per frame. A 0.033 s frame runs 3 steps and
	/// carries 0.003 s forward; a 0.2 s stall runs 5 steps and drops the rest.
	/// </summary>
	public const double FIXED_STEP = 0.01;
	public const int MAX_STEPS_PER_FRAME = 5;
	public const float POWER = 100f;
	public const int SAMPLES = 1024;
	public const float UP_SPEED = 0.0040f;

	/// <summary>
	/// FFT length. Transform needs a power of two, and only the first SAMPLES bins, half the
	/// length, are read.
	/// </summary>
	private const int WINDOW = 2048;
	private readonly float[] bandBuffer = new float[BANDS];
	private readonly float[] bufferDecrease = new float[BANDS];
	private readonly RhythmGameLevel level;
	private readonly MusicComponent music;
	private readonly float[] freqBand = new float[BANDS];
	private readonly float[] history = new float[WINDOW];
	private readonly double[] imaginary = new double[WINDOW];
	private readonly double[] real = new double[WINDOW];
	private readonly float[] spectrum = new float[SAMPLES];
	private readonly double[] window = new double[WINDOW];
	private double accumulator;
	private bool attached;
	private int historyWrite;

	public MuseDash1AudioVisualizationComponent(GameEventManager events, RhythmGameLevel level, MusicComponent music)
	{
		this.level = level;
		this.music = music;
		// Blackman window, computed once, that tapers the edges of the captured block before the
		// transform.
		for (int i = 0; i < WINDOW; i++)
			window[i] = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (WINDOW - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (WINDOW - 1));
		events.Listen<LevelLoadedGameEvent>(Attach);
	}

	public ReadOnlySpan<float> BandBuffer => bandBuffer;
	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Middle;
	public bool Visualizing => md1_audiovis.GetBool();

	public void Reset()
	{
		accumulator = 0;
		Array.Clear(bandBuffer);
		Array.Clear(bufferDecrease);
		Array.Clear(freqBand);
		lock (history) Array.Clear(history);
	}

	public void Think(FrameState frameState)
	{
		if (!Visualizing || level.Paused) return;
		accumulator = Math.Min(accumulator + CommonDependencies.globals.CurTimeDelta, FIXED_STEP * MAX_STEPS_PER_FRAME);
		while (accumulator >= FIXED_STEP)
		{
			accumulator -= FIXED_STEP;
			Step();
		}
	}

	private void Attach(ref LevelLoadedGameEvent ev)
	{
		// attached stays false if AttachProcessor fails, so a later level load tries again.
		if (!attached) attached = CommonDependencies.audiosystem.AttachProcessor(ref music.Handle, Capture, null);
	}

	private void Capture(Span<float> buffer, object? userdata)
	{
		// Keeps every second sample of the buffer. historyWrite wraps at WINDOW and is left
		// pointing at the oldest entry.
		lock (history) for (int i = 0; i < buffer.Length; i += 2) { history[historyWrite] = buffer[i]; historyWrite = (historyWrite + 1) % WINDOW; }
	}

	private void Step()
	{
		lock (history)
		{
			// Unrolls the ring starting at historyWrite, so index 0 holds the oldest sample.
			for (int i = 0; i < WINDOW; i++) { real[i] = history[(historyWrite + i) % WINDOW] * window[i]; imaginary[i] = 0; }
		}
		Transform(real, imaginary);
		// Magnitude of each bin, scaled by 2/WINDOW; the mirrored upper half of the FFT output is
		// never read.
		for (int i = 0; i < SAMPLES; i++) spectrum[i] = (float)(Math.Sqrt(real[i] * real[i] + imaginary[i] * imaginary[i]) * 2 / WINDOW);
		MakeFrequencyBands();
		UpdateBandBuffer();
	}

	private void MakeFrequencyBands()
	{
		int c = 0;
		for (int b = 0; b < BANDS; b++)
		{
			// Band widths grow geometrically: band 0 takes 2 bins, and band 7 computes 4 and is
			// then widened to 6.
			int x = (int)MathF.Pow(BASE_N, b) * 2;
			if (b == 7) x += 2;
			float s = 0;
			// Each bin is weighted by its index + 1. The sum is divided by c, the running bin
			// count across all bands so far, not by this band's width.
			for (int i = 0; i < x && c < SAMPLES; i++, c++) s += spectrum[c] * (c + 1);
			freqBand[b] = c > 0 ? s / c * POWER : 0;
		}
	}

	private void UpdateBandBuffer()
	{
		for (int i = 0; i < BANDS; i++)
		{
			// A rise snaps to the new level and resets the fall rate. A fall subtracts a step that
			// grows 1.35× per call: 0.004, then 0.0054, then 0.00729.
			if (freqBand[i] > bandBuffer[i]) { bandBuffer[i] = freqBand[i]; bufferDecrease[i] = UP_SPEED; }
			if (freqBand[i] < bandBuffer[i]) { bandBuffer[i] -= bufferDecrease[i]; bufferDecrease[i] *= DOWN_SPEED; }
		}
	}

	private static void Transform(double[] real, double[] imaginary)
	{
		int n = real.Length;
		// Bit-reversal permutation: j tracks i with its bits reversed, and the i < j test swaps
		// each pair only once.
		for (int i = 1, j = 0; i < n; i++)
		{
			int bit = n >> 1;
			for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
			j ^= bit;
			if (i < j) { (real[i], real[j]) = (real[j], real[i]); (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]); }
		}
		for (int len = 2; len <= n; len <<= 1)
		{
			// Radix-2 butterflies. The twiddle (cwr, cwi) is advanced by one rotation per k
			// instead of being recomputed with Cos and Sin.
			double a = -2 * Math.PI / len, wr = Math.Cos(a), wi = Math.Sin(a);
			for (int i = 0; i < n; i += len)
			{
				double cwr = 1, cwi = 0;
				for (int k = 0; k < len / 2; k++)
				{
					int u = i + k, v = u + len / 2;
					double tr = real[v] * cwr - imaginary[v] * cwi, ti = real[v] * cwi + imaginary[v] * cwr;
					real[v] = real[u] - tr; imaginary[v] = imaginary[u] - ti; real[u] += tr; imaginary[u] += ti;
					double nr = cwr * wr - cwi * wi; cwi = cwr * wi + cwi * wr; cwr = nr;
				}
			}
		}
	}
}
