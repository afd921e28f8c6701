/*
 * Draws onion-skin ghosts: translucent copies of the active animation's pose at frames around the
 * playhead. Collect gathers the ghost frames into the shared ghosts list. These are fixed-step
 * frames, keyframe times or the current frame, measured in reference-FPS frames. Frames outside
 * the animation are wrapped or dropped, and duplicates are removed. Draw snapshots the model and
 * then, furthest ghost first, poses and tints the model and renders it. At the end it restores the
 * snapshot and records the rendered frames in lastFrames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Common.Types;
using Nucleus.Models;
using Nucleus.Types;
using Raylib_cs;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.ModelEditor;

/// <summary>
/// Onion-skinning settings.
/// </summary>
public class GhostSettings {
	/// <summary>
	/// Only the five source flags turn ghosting on; Loop, Anchor, OnTop, offsets and SelectedBones
	/// just shape the ghosts once one source is set.
	/// </summary>
	public bool Enabled => FramesBefore || FramesAfter || KeysBefore || KeysAfter || Current;
	public bool FramesBefore, FramesAfter, KeysBefore, KeysAfter, Current;
	/// <summary>
	/// Distances and steps are in frames at the timeline's reference FPS, since Collect multiplies
	/// the playhead and key times by it.
	/// </summary>
	public float BeforeFrames = 6f, AfterFrames = 6f, FrameStep = 3f;
	/// <summary>
	/// KeyStep is rounded to an integer of at least 1 and picks every KeyStep-th key counted
	/// outward from the playhead.
	/// </summary>
	public float KeysBeforeFrames = 6f, KeysAfterFrames = 6f, KeyStep = 1f;
	public Color BeforeColor = new Color( 255, 90, 90 ), AfterColor = new Color( 90, 170, 255 );
	/// <summary>
	/// Loop only wraps when the timeline repeats and the animation has a positive duration. OnTop
	/// picks which of the two Draw passes renders the ghosts.
	/// </summary>
	public bool Loop = true, Anchor, OnTop;
	/// <summary>
	/// Shift per frame of distance from the playhead: with OffsetX 2, a ghost 3 frames after is
	/// drawn 6 units right and one 3 frames before 6 units left.
	/// </summary>
	public float OffsetX, OffsetY;
	/// <summary>Show only the selected bones' ghosts.</summary>
	public bool SelectedBones;
}

/// <summary>
/// Renders translucent snapshots of the model at other times around the
/// playhead - "before" (red) and "after" (blue) - the classic onion skin.
/// Constraints are re-solved for each ghost and the model is restored
/// afterwards. The rendered frames are kept in <see cref="LastFrames"/>.
/// </summary>
public static class Ghosting {
	private const float GHOST_ALPHA = 0.45f;

	/// <summary>Frames the last <see cref="Draw"/> rendered, furthest first.</summary>
	public static IReadOnlyList<double> LastFrames => lastFrames;

	public static GhostSettings Settings { get; } = new GhostSettings();

	private static TimelineManager timeline => ModelEditor.Active.File.Timeline;

	private static readonly List<double> lastFrames   = new List<double>();
	/// <summary>
	/// Filled by Collect and consumed by Draw; After chooses AfterColor over BeforeColor.
	/// </summary>
	private static readonly List<(double Frame, bool After)> ghosts = new List<(double, bool)>();

	/// <summary>Everything the ghost poses modify, captured and restored.</summary>
	private class Snapshot {
		private readonly List<(EditorBone, Vector2F, float, Vector2F, Vector2F, TransformMode)> bones = new();
		private readonly List<(EditorSlot, Color, Color, EditorAttachment)> slots = new();
		private readonly List<(EditorVertexAttachment, Dictionary<EditorVertex, Vector2F>, Dictionary<(EditorVertex, EditorBone), Vector2F>)> deforms = new();
		private readonly List<(EditorIkConstraint, float, float, int, bool, bool)> ik = new();
		private readonly List<(EditorTransformConstraint, float, float, float, float)> transform = new();
		private readonly List<(EditorPathConstraint, float, float, float, float)> path = new();
		private readonly List<(EditorEvent, int, float, string, float, float)> events = new();
		private List<EditorSlot> drawOrder;

		public Snapshot( EditorModel model ) {
			foreach ( var bone in model.GetAllBones() ) {
				bones.Add( (bone, bone.Position, bone.Rotation, bone.Scale, bone.Shear, bone.TransformMode) );
			}
			foreach ( var slot in model.Slots ) {
				slots.Add( (slot, slot.Color, slot.DarkColor, slot.ActiveAttachment) );
				foreach ( var attachment in slot.Attachments ) {
					if ( attachment is EditorVertexAttachment va ) {
						deforms.Add( (va, va.CurrentDeform, va.CurrentBoneDeform) );
					}
				}
			}
			foreach ( var c in model.IkConstraints ) {
				ik.Add( (c, c.CurrentMix, c.CurrentSoftness, c.CurrentBendDirection, c.CurrentCompress, c.CurrentStretch) );
			}
			foreach ( var c in model.TransformConstraints ) {
				transform.Add( (c, c.CurrentRotateMix, c.CurrentTranslateMix, c.CurrentScaleMix, c.CurrentShearMix) );
			}
			foreach ( var c in model.PathConstraints ) {
				path.Add( (c, c.CurrentPosition, c.CurrentSpacing, c.CurrentRotateMix, c.CurrentTranslateMix) );
			}
			foreach ( var e in model.Events ) {
				events.Add( (e, e.CurrentInt, e.CurrentFloat, e.CurrentString, e.CurrentVolume, e.CurrentBalance) );
			}
			drawOrder = model.AnimatedDrawOrder;
		}

		public void Restore( EditorModel model ) {
			foreach ( var (bone, position, rotation, scale, shear, mode) in bones ) {
				bone.Position = position;
				bone.Rotation = rotation;
				bone.Scale = scale;
				bone.Shear = shear;
				bone.TransformMode = mode;
			}
			foreach ( var (slot, color, dark, attachment) in slots ) {
				slot.Color = color;
				slot.DarkColor = dark;
				slot.ActiveAttachment = attachment;
			}
			foreach ( var (va, deform, boneDeform) in deforms ) {
				va.CurrentDeform = deform;
				va.CurrentBoneDeform = boneDeform;
			}
			foreach ( var (c, mix, softness, bend, compress, stretch) in ik ) {
				c.CurrentMix = mix;
				c.CurrentSoftness = softness;
				c.CurrentBendDirection = bend;
				c.CurrentCompress = compress;
				c.CurrentStretch = stretch;
			}
			foreach ( var (c, rotateMix, translateMix, scaleMix, shearMix) in transform ) {
				c.CurrentRotateMix = rotateMix;
				c.CurrentTranslateMix = translateMix;
				c.CurrentScaleMix = scaleMix;
				c.CurrentShearMix = shearMix;
			}
			foreach ( var (c, position, spacing, rotateMix, translateMix) in path ) {
				c.CurrentPosition = position;
				c.CurrentSpacing = spacing;
				c.CurrentRotateMix = rotateMix;
				c.CurrentTranslateMix = translateMix;
			}
			foreach ( var (e, i, f, s, volume, balance) in events ) {
				e.CurrentInt = i;
				e.CurrentFloat = f;
				e.CurrentString = s;
				e.CurrentVolume = volume;
				e.CurrentBalance = balance;
			}
			model.AnimatedDrawOrder = drawOrder;
			model.Root?.InvalidateTransform();
			// Transforms are invalidated and constraints re-solved so derived world state matches
			// the restored values before the regular draw.
			model.UpdateConstraints();
		}
	}

	private static void Collect( EditorAnimation animation ) {
		ghosts.Clear();
		var settings = Settings;
		var fps      = timeline.GetReferenceFPS();
		// Playhead seconds times FPS gives a fractional frame, e.g. 0.5 s at 30 fps is frame 15.
		var current  = timeline.GetPlayhead() * fps;
		var duration = animation.CalculateMaxTime() * fps;
		var loops    = settings.Loop && timeline.Repeat && duration > 0;

		if ( settings.FramesBefore || settings.FramesAfter ) {
			// Clamped so a zero or negative step cannot loop forever.
			var step = Math.Max( 0.01, settings.FrameStep );
			// The 1e-6 tolerance keeps an exact multiple: step 3 and BeforeFrames 6 give ghosts at
			// current-3 and current-6.
			if ( settings.FramesBefore ) for ( var d = step; d <= settings.BeforeFrames + 1e-6; d += step ) {
				// Anchor keeps the spacing absolute - the points stay on the
				// frame grid instead of sliding with the playhead.
				Add( settings.Anchor ? Math.Ceiling( (current - d) / step - 1e-6 ) * step : current - d, false, current );
			}
			if ( settings.FramesAfter ) for ( var d = step; d <= settings.AfterFrames + 1e-6; d += step ) {
				// With Anchor, current 10 and step 3 give after ghosts at 12 and 15; the before
				// loop gives 9 and 6.
				Add( settings.Anchor ? Math.Floor( (current + d) / step + 1e-6 ) * step : current + d, true, current );
			}
		}

		if ( settings.KeysBefore || settings.KeysAfter ) {
			var times = new List<double>();
			var seen  = new HashSet<double>();
			foreach ( var tl in animation.Timelines ) {
				foreach ( var time in tl.GetKeyframeTimes() ) {
					// Rounded to 4 decimals so keys shared by several timelines collapse into one
					// time.
					var f = Math.Round( time * fps, 4 );
					if ( seen.Add( f ) ) times.Add( f );
				}
			}
			times.Sort();
			var keyStep = Math.Max( 1, (int)Math.Round( settings.KeyStep ) );
			if ( settings.KeysBefore ) {
				var near = new List<double>();
				// Walking backwards fills near nearest-first, so the keyStep stride counts outward
				// from the playhead.
				for ( var i = times.Count - 1; i >= 0; i-- ) {
					var t = times[i];
					if ( t < current - 1e-6 && t >= current - settings.KeysBeforeFrames - 1e-6 ) near.Add( t );
				}
				// Starting at keyStep-1 takes the keyStep-th nearest key first, e.g. keyStep 2
				// takes the 2nd and 4th.
				for ( var i = keyStep - 1; i < near.Count; i += keyStep ) Add( near[i], false, current );
			}
			if ( settings.KeysAfter ) {
				var near = new List<double>();
				foreach ( var t in times ) {
					// Keys exactly at the playhead are excluded on both sides.
					if ( t > current + 1e-6 && t <= current + settings.KeysAfterFrames + 1e-6 ) near.Add( t );
				}
				for ( var i = keyStep - 1; i < near.Count; i += keyStep ) Add( near[i], true, current );
			}
		}

		// Frames outside the animation wrap into range while looping, otherwise they are dropped.
		for ( var i = ghosts.Count - 1; i >= 0; i-- ) {
			var g = ghosts[i];
			if ( g.Frame >= 0 && g.Frame <= duration ) continue;
			// Wraps both ways: with duration 30, frame -3 becomes 27 and frame 33 becomes 3.
			if ( loops ) ghosts[i] = ((g.Frame % duration + duration) % duration, g.After);
			else ghosts.RemoveAt( i );
		}

		// Added after wrapping and without Add, so it bypasses the playhead skip; it uses
		// AfterColor.
		if ( settings.Current ) ghosts.Add( (current, true) );
		var seenGhosts = new HashSet<double>();
		// Keeps the first entry per rounded frame, so a wrapped ghost landing on the playhead wins
		// over the Current ghost.
		ghosts.RemoveAll( g => !seenGhosts.Add( Math.Round( g.Frame, 4 ) ) );
	}

	private static void Add( double frame, bool after, double current ) {
		// Ghosts at the playhead would only duplicate the regular draw.
		if ( Math.Abs( frame - current ) < 1e-6 ) return;
		ghosts.Add( (frame, after) );
	}

	/// <summary>Multiplies a colour by the ghost colour and scales its alpha.</summary>
	private static Color Tint( Color color, Color ghost, float alpha ) {
		// Channels multiply, e.g. red 200 with ghost 90 gives 70, and alpha 255 at 0.45 gives 114.
		return new Color( (byte)(color.R * ghost.R / 255), (byte)(color.G * ghost.G / 255), (byte)(color.B * ghost.B / 255), (byte)(color.A * alpha) );
	}

	/// <summary>
	/// Draws the ghosts. The model is reset and posed for each ghost, then
	/// restored afterwards, leaving the regular draw untouched.
	/// </summary>
	public static void Draw( EditorModel model, bool onTop, bool showImages ) {
		var settings = Settings;
		// Called once per layer; only the pass matching OnTop continues, so lastFrames keeps the
		// frames of that pass.
		if ( settings.OnTop != onTop ) return;
		lastFrames.Clear();
		var animation = model.ActiveAnimation;
		if ( !settings.Enabled || animation == null || !ModelEditor.Active.AnimationMode ) return;
		Collect( animation );
		if ( ghosts.Count == 0 ) return;

		HashSet<EditorBone> only = null;
		if ( settings.SelectedBones ) {
			var bones = new HashSet<EditorBone>();
			foreach ( var item in ModelEditor.Active.SelectedObjects ) {
				if ( item is EditorBone bone ) bones.Add( bone );
			}
			// With no bones selected the filter is left off and all bones draw.
			if ( bones.Count > 0 ) only = bones;
		}

		var fps      = timeline.GetReferenceFPS();
		var current  = timeline.GetPlayhead() * fps;
		// Captured before any posing, so Restore returns the live pose rather than a ghost's.
		var snapshot = new Snapshot( model );
		// Furthest first so the nearer ghosts draw on top.
		foreach ( var ghost in ghosts.OrderByDescending( g => Math.Abs( g.Frame - current ) ) ) {
			lastFrames.Add( ghost.Frame );
			// Resetting first keeps properties the animation never keys from carrying over from
			// the previous ghost.
			model.ResetToSetupPose();
			// Stepped playback forces constant interpolation so ghosts match what the timeline
			// shows; it is cleared right after so other code is unaffected.
			KeyframeSettings.InterpolationOverride = timeline.Stepped ? KeyframeInterpolation.Constant : null;
			animation.Apply( ghost.Frame / fps );
			KeyframeSettings.InterpolationOverride = null;
			model.Root?.InvalidateTransform();
			model.UpdateConstraints();

			var tint = ghost.After ? settings.AfterColor : settings.BeforeColor;
			foreach ( var slot in model.Slots ) {
				// Tints the freshly applied colour; the snapshot restores the originals
				// afterwards.
				slot.Color = Tint( slot.Color, tint, GHOST_ALPHA );
			}

			var offset = (float)(ghost.Frame - current);
			Rlgl.PushMatrix();
			Rlgl.Translatef( settings.OffsetX * offset, settings.OffsetY * offset, 0 );
			foreach ( var slot in model.DrawOrder ) {
				var attachment = slot.GetActiveAttachment();
				var draw = slot.Bone.IsActive && (only == null || only.Contains( slot.Bone ));
				// Without images, region and mesh attachments are hidden, leaving the other
				// attachment kinds.
				if ( draw && !showImages && attachment is EditorRegionAttachment or EditorMeshAttachment ) draw = false;
				if ( draw ) attachment?.Render();
				// Runs for every slot, drawn or not, so clipping still tracks its start and end
				// slots.
				model.Clipping.NextSlot( slot );
			}
			// Flush now so the next ghost's colour and transform apply only from here on.
			model.Clipping.End();
			Rlgl.DrawRenderBatchActive();
			Rlgl.PopMatrix();
		}
		// Undoes every ghost's posing and tinting before the regular model draw.
		snapshot.Restore( model );
	}
}
