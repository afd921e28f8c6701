/*
 * Base for a full-screen effect whose strength eases from a start value to a target over a span of
 * conductor time. Trigger sets a new target, and Value works out the blend each time it is read.
 * Attach must run before Trigger, since Trigger reads the conductor clock.
 */
namespace CloneDash.Common.Game;

using System;
using Nucleus.Engine;
using Nucleus.Types;

public abstract class ScreenEffect {
	private IConductor conductor;
	private double CurrentValue;
	private Func<double, double> Easing;
	private double LastValue;
	private double Length;
	private double Time;

	public double Target => this.CurrentValue;

	public double Value {
		get {
			if (this.Length <= 0) {
				return this.CurrentValue;
			}

			// Example: triggered at time 10 with length 2, a read at time 11 gives t = 0.5 before
			// easing; earlier or later reads clamp to the start or the target.
			var t = Math.Clamp((this.Conductor.GetTime() - this.Time) / this.Length, 0f, 1d);
			if (this.Easing != null) {
				t = this.Easing(t);
			}

			return double.Lerp(this.LastValue, this.CurrentValue, t);
		}
	}

	protected IConductor Conductor => this.conductor;

	protected ScreenEffectsComponent Effects { get; private set; }

	protected Level Level { get; private set; }

	public virtual void Initialize() { }

	public virtual bool Present(FrameState frameState, Nucleus.ManagedMemory.RenderTexture read) {
		return false;
	}

	public virtual void Render(FrameState frameState, ref Nucleus.ManagedMemory.RenderTexture read, ref Nucleus.ManagedMemory.RenderTexture write) { }

	public virtual void RenderOverlay(FrameState frameState) { }

	public void Reset() {
		this.CurrentValue = 0f;
		this.Easing = null;
		this.LastValue = 0f;
		this.Length = 0;
		this.Time = 0f;
		this.OnReset();
	}

	public void Trigger(double target, double length, Func<double, double> easing = null) {
		// Starting from the current blend lets a retarget in mid-transition carry on without a
		// jump.
		this.LastValue = this.Value;
		this.CurrentValue = target;
		this.Length = length;
		this.Time = this.Conductor.GetTime();
		this.Easing = easing;
	}

	internal void Attach(Level level, IConductor conductor, ScreenEffectsComponent effects) {
		this.Level = level;
		this.conductor = conductor;
		this.Effects = effects;
	}

	protected virtual void OnReset() { }
}
