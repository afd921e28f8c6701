/*
 * Maps timed chart events to screen effects: on Activate, each event fetches its effect type from
 * Components.Effects and triggers it with a target value, a duration and an optional easing.
 * Subclasses override the duration, which otherwise falls back to the event's Length, or the
 * easing, or replace Activate outright.
 */
using CloneDash.Common.Game;
using CloneDash.Game;
using Nucleus.Types;
using System;
using System.Diagnostics.CodeAnalysis;

namespace CloneDash.MD1_Compat.Game.Events { 
	public class ScreenspaceEffectEvent<TEffect>(DashEventComponents components, double targetValue) : DashEvent(components) where TEffect : ScreenEffect {
		// ScreenScrollScreenEffect, ScanlinesScreenEffect, ChromaticAberrationScreenEffect, VignetteScreenEffect
		public double TargetValue = targetValue;

		public virtual double? GetLengthOfEffect() => null;
		public virtual Func<double, double>? GetEasing() => null;

		public override void Activate() {
			Components.Effects.Get<TEffect>().Trigger(TargetValue, GetLengthOfEffect() ?? Length, GetEasing());
        }
    }
	public partial class ScreenScrollEffect : ScreenspaceEffectEvent<ScreenScrollScreenEffect>{

		private ScreenScrollDirection Direction;
		
		public override void Activate() {
			// The direction enum is cast to sbyte to serve as the target value, applied with zero
			// duration before the scroll is reset.
			Components.Effects.Get<ScreenScrollScreenEffect>().Trigger((sbyte)Direction, 0.0);
			Components.Effects.Get<ScreenScrollScreenEffect>().ResetScreenScroll();
		}
		 
		public override double? GetLengthOfEffect() => 0;
    }
	// Values are only 0/1 hence no need to override Activate again.
	public class ScanlinesEffect(DashEventComponents components, bool active) : ScreenspaceEffectEvent<ScanlinesScreenEffect>(components, active ? 1 : 0) { }
	/// <summary>
	/// The flag becomes a target of 1 or 0, reached over a length of 0.4 instead of the event's
	/// Length.
	/// </summary>
	public class ChromaticAberrationEffect(DashEventComponents components, bool active) : ScreenspaceEffectEvent<ChromaticAberrationScreenEffect>(components, active ? 1 : 0) {

		public override double? GetLengthOfEffect() => 0.4;
    }
	public partial class VignetteEffect : ScreenspaceEffectEvent<VignetteScreenEffect> {
		private bool Invert;

		public override double? GetLengthOfEffect() => 0.4;
		/// <summary>
		/// An inverted vignette passes no easing, leaving that choice to Trigger.
		/// </summary>
		public override Func<double, double>? GetEasing() => Invert ? null : Nucleus.NMath.Ease.OutCubic;
    }
}
