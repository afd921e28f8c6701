/*
 * Positions the 2D camera for the mash sequence by tweening zoom and horizontal offset and adding
 * a short shake. Mash start, hit and end events set the targets, and are ignored while seeking.
 * Think runs in the late phase and stops while the level is paused; it advances both tweens and
 * steps the shake by the global frame delta. CalcView2D then turns this state into a Camera2D.
 * While a shake runs, it overrides the tweened x and adds a vertical offset.
 */
using System.Numerics;
using CloneDash.Common.Game;
using static Nucleus.NMath;
using Nucleus.Types;
using Raylib_cs;
using static Nucleus.Common.CommonDependencies;

namespace CloneDash.Game;

public class MuseDash1CameraRig : ICameraRig, IRhythmGameComponent, IRhythmGameThinker
{
	/// <summary>
	/// Eases one float from `from` to `to` over `duration` seconds; current holds the most recently
	/// computed value.
	/// </summary>
	struct CameraTween
	{
		float current;
		float duration;
		float from;
		float time;
		float to;

		public CameraTween(float value)
		{
			current = value;
			from = value;
			to = value;
		}

		public readonly float Value => current;

		public void Advance(float dt)
		{
			// The early return also covers a zero duration after Set, so the time / duration
			// division is never reached.
			if (time >= duration) return;
			time = Math.Min(time + dt, duration);
			current = from + (to - from) * Ease.OutQuad(time / duration);
		}

		public void Set(float value)
		{
			current = from = to = value;
			duration = time = 0;
		}

		/// <summary>
		/// Only current changes, so a tween that is still running overwrites the snapped value on
		/// its next Advance.
		/// </summary>
		public void Snap(float value) => current = value;

		public void Start(float value, float length)
		{
			// Starts from the current value, which may be mid-tween, so retargeting does not jump.
			from = current;
			to = value;
			duration = length;
			time = 0;
		}
	}

	const float MASH_SIZE = 0.84f;
	const float MASH_X = -1.08f;
	const float SHAKE_OFFSET_X = -0.13f;
	const float SHAKE_OFFSET_Y = 0.10f;
	const float SHAKE_SIZE = 0.813f;
	const float SHAKE_STEP_TIME = 0.02f;
	const float VIEW_TIME = 0.083f;
	/// <summary>
	/// Multipliers on shakeOffset, one for each 0.02 s step. The last is 0, so the shake settles on
	/// MASH_X.
	/// </summary>
	static readonly float[] ShakeSteps = [1, -0.1f, 0.3f, 0];

	readonly RhythmGameLevel level;
	Vector2F shakeFrom;
	Vector2F shakeOffset;
	/// <summary>
	/// -1 means no shake is running; otherwise it is the index of the step being moved toward.
	/// </summary>
	int shakeStep = -1;
	float shakeTime;
	CameraTween size = new(1);
	CameraTween x = new(0);

	public MuseDash1CameraRig(GameEventManager events, RhythmGameLevel level)
	{
		this.level = level;
		events.Listen<MashEndGameEvent>(ZoomOut);
		events.Listen<MashHitGameEvent>(Shake);
		events.Listen<MashStartGameEvent>(ZoomIn);
	}

	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Late;

	public void CalcView2D(FrameState frameState, ref Camera2D cam)
	{
		var pos = GetPosition();
		// Zoom scales with window height against a 900-pixel reference, and a smaller size zooms
		// in. At height 900 with size 0.84, the zoom is 120 / 0.84 ≈ 142.9.
		cam.Zoom = frameState.WindowHeight / 900f * 120 / size.Value;
		cam.Rotation = 0;
		cam.Offset = new Vector2(frameState.WindowWidth / 2f, frameState.WindowHeight / 2f);
		cam.Target = new Vector2(pos.X, pos.Y);
	}

	public void Reset()
	{
		size.Set(1);
		x.Set(0);
		shakeStep = -1;
	}

	public void Think(FrameState frameState)
	{
		if (level.Paused) return;
		var dt = (float)globals.CurTimeDelta;
		size.Advance(dt);
		x.Advance(dt);
		if (shakeStep < 0) return;
		shakeTime += dt;
		// A long frame can finish several steps, and each reached target becomes the start of the
		// next step.
		while (shakeStep >= 0 && shakeTime >= SHAKE_STEP_TIME) {
			shakeTime -= SHAKE_STEP_TIME;
			shakeFrom = GetShakeTarget(shakeStep);
			if (++shakeStep >= ShakeSteps.Length) CompleteShake();
		}
	}

	private void CompleteShake()
	{
		shakeStep = -1;
		// After a shake, the camera holds the mash framing at SHAKE_SIZE.
		x.Snap(MASH_X);
		size.Snap(SHAKE_SIZE);
	}

	private Vector2F GetPosition()
	{
		if (shakeStep < 0) return new(x.Value, 0);
		// Eases between the previous point and this step's target. Step 0 targets x = -1.08 +
		// (-0.13 × 1) = -1.21.
		var t = Ease.OutQuad(shakeTime / SHAKE_STEP_TIME);
		var target = GetShakeTarget(shakeStep);
		return new(
			shakeFrom.X + (target.X - shakeFrom.X) * t,
			shakeFrom.Y + (target.Y - shakeFrom.Y) * t
		);
	}

	private Vector2F GetShakeTarget(int step) => new(
		MASH_X + shakeOffset.X * ShakeSteps[step],
		shakeOffset.Y * ShakeSteps[step]
	);

	private void Shake(ref MashHitGameEvent ev)
	{
		if (level.IsSeeking) return;
		// A new hit first finishes any running shake.
		if (shakeStep >= 0) CompleteShake();
		shakeFrom = new(x.Value, 0);
		// The horizontal kick is fixed; the vertical kick is random in [-0.10, 0.10).
		shakeOffset = new(SHAKE_OFFSET_X, (Random.Shared.NextSingle() * 2 - 1) * SHAKE_OFFSET_Y);
		shakeStep = 0;
		shakeTime = 0;
	}

	private void ZoomIn(ref MashStartGameEvent ev)
	{
		if (level.IsSeeking) return;
		size.Start(MASH_SIZE, VIEW_TIME);
		// x jumps to 0 before easing, so every zoom-in starts from centre.
		x.Set(0);
		x.Start(MASH_X, VIEW_TIME);
	}

	private void ZoomOut(ref MashEndGameEvent ev)
	{
		if (level.IsSeeking) return;
		if (shakeStep >= 0) CompleteShake();
		// The zoom-out always starts from the full mash framing, whatever state the tweens were
		// in.
		size.Set(MASH_SIZE);
		size.Start(1, VIEW_TIME);
		x.Set(MASH_X);
		x.Start(0, VIEW_TIME);
	}
}
