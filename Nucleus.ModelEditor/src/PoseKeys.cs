/*
 * Creates, bakes and compares keyframes for the pose kinds that are not bone transforms: draw
 * order, events, vertex deforms, and IK, transform and path constraints. Find locates a timeline
 * by its type and owner, and can add an empty one. Insert goes through Find to bake the item's
 * Current values at a time. State looks a timeline up without creating one and pairs the keyed
 * check with Changed. Changed compares Current values against the timeline's value, or against the
 * item's setup values when there is no timeline. A deform timeline keys an index curve that points
 * into a list of offset arrays built by DeformPose.
 */
namespace Nucleus.ModelEditor;

using Nucleus.Models;
using Nucleus.Types;

/// <summary>Pose keyframing: finding, creating, inserting and evaluating the timelines for draw order,
/// events, deforms and constraints.</summary>
public static class PoseKeys
{
	/// <summary>
	/// Tolerance used by Differs, so float drift under 0.0001 does not count as an edit.
	/// </summary>
	private const float EPSILON = 1e-4f;

	/// <summary>True for the pose types <see cref="Find"/>/<see cref="Insert"/> can keyframe.</summary>
	public static bool Handles( KeyframeProperty property )
	{
		// Lists exactly the properties that the switch arms in Find match; any other property
		// returns false.
		switch ( property )
		{
			case KeyframeProperty.Model_DrawOrder:
			case KeyframeProperty.Event:
			case KeyframeProperty.Deform:
			case KeyframeProperty.Ik_Constraint:
			case KeyframeProperty.Transform_Constraint:
			case KeyframeProperty.Path_Position:
			case KeyframeProperty.Path_Spacing:
			case KeyframeProperty.Path_Mix:
				return true;
			default: return false;
		}
	}

	/// <summary>Finds the timeline for a type + property, creating an empty (unkeyed) one when asked.
	/// <paramref name="created"/> is whether a new timeline was added to the animation.</summary>
	public static EditorTimeline Find( EditorAnimation animation, IEditorType item, KeyframeProperty property, bool create, out bool created )
	{
		created = false;
		// This is the animation's own list, so a timeline created below joins the animation
		// directly.
		List<EditorTimeline> timelines = animation.Timelines;

		// The timeline type and the owner must both match. Deforms match on deform attachment plus
		// slot, and constraints match by reference. Draw order and events have no owner, so the
		// first timeline of that type wins. The item type must also fit the property: an
		// EditorPathConstraint asked for Ik_Constraint falls to null.
		var timeline = item switch
		{
			EditorModel when property == KeyframeProperty.Model_DrawOrder => FindTimeline<DrawOrderTimeline>( timelines ),
			EditorEvent when property == KeyframeProperty.Event => FindTimeline<EventTimeline>( timelines ),
			EditorVertexAttachment v when property == KeyframeProperty.Deform => (EditorTimeline?)FindTimeline<DeformTimeline>( timelines, t => t.Attachment == v.DeformAttachment && t.Slot == v.Slot ),
			EditorIkConstraint i when property == KeyframeProperty.Ik_Constraint => FindTimeline<IkConstraintTimeline>( timelines, t => t.Constraint == i ),
			EditorTransformConstraint tc when property == KeyframeProperty.Transform_Constraint => FindTimeline<TransformConstraintTimeline>( timelines, t => t.Constraint == tc ),
			EditorPathConstraint p when property == KeyframeProperty.Path_Position => FindTimeline<PathPositionTimeline>( timelines, t => t.Constraint == p ),
			EditorPathConstraint p when property == KeyframeProperty.Path_Spacing => FindTimeline<PathSpacingTimeline>( timelines, t => t.Constraint == p ),
			EditorPathConstraint p when property == KeyframeProperty.Path_Mix => FindTimeline<PathMixTimeline>( timelines, t => t.Constraint == p ),
			_ => null
		};

		// Returns an existing timeline, or null when the caller did not ask to create one.
		if ( timeline != null || !create ) return timeline;

		timeline = item switch
		{
			EditorModel when property == KeyframeProperty.Model_DrawOrder => new DrawOrderTimeline(),
			EditorEvent when property == KeyframeProperty.Event => new EventTimeline(),
			EditorVertexAttachment v when property == KeyframeProperty.Deform => NewDeform( v ),
			EditorIkConstraint i when property == KeyframeProperty.Ik_Constraint => new IkConstraintTimeline { Constraint = i },
			EditorTransformConstraint t when property == KeyframeProperty.Transform_Constraint => new TransformConstraintTimeline { Constraint = t },
			EditorPathConstraint p when property == KeyframeProperty.Path_Position => new PathPositionTimeline { Constraint = p },
			EditorPathConstraint p when property == KeyframeProperty.Path_Spacing => new PathSpacingTimeline { Constraint = p },
			EditorPathConstraint p when property == KeyframeProperty.Path_Mix => new PathMixTimeline { Constraint = p },
			_ => null
		};

		// An unsupported item and property pair returns null without changing the animation, even
		// when create is true.
		if ( timeline == null ) return null;

		timelines.Add( timeline );
		created = true;
		return timeline;
	}

	/// <summary>
	/// Linear scan that returns the first timeline of type T passing match (any T when match is
	/// null), or null.
	/// </summary>
	private static T? FindTimeline<T>( List<EditorTimeline> timelines, Func<T, bool>? match = null ) where T : EditorTimeline
	{
		foreach ( var t in timelines )
			if ( t is T typed && (match == null || match( typed )) ) return typed;
		return default;
	}

	/// <summary>A new deform timeline over the attachment's current vertices: one row per vertex, owned by
	/// its deform bone when weighted or by the attachment when not (bone-space vs attachment-space).</summary>
	private static DeformTimeline NewDeform( EditorVertexAttachment attachment )
	{
		// The timeline is tied to DeformAttachment and the slot, which is the same key Find
		// matches on.
		var target = attachment.DeformAttachment;
		var timeline = new DeformTimeline { Slot = attachment.Slot, Attachment = target };

		foreach ( var v in target.GetVertices() )
		{
			// Unweighted: one row per vertex with a null bone, so its offsets are in attachment
			// space.
			if ( target.Weights.Count == 0 )
			{
				timeline.Vertices.Add( v );
				timeline.Bones.Add( null );
				continue;
			}
			// Weighted: one row for each bone that gives the vertex a positive weight, so a vertex
			// under three bones gets three rows and a vertex with no positive weight gets none.
			// Vertices and Bones stay the same length.
			foreach ( var weights in target.Weights )
			{
				if ( weights.TryGetVertexWeight( v ) > 0 )
				{
					timeline.Vertices.Add( v );
					timeline.Bones.Add( weights.Bone );
				}
			}
		}

		return timeline;
	}

	/// <summary>The current offsets as the pose of <paramref name="timeline"/>'s rows: each vertex's
	/// setup-pose-relative deform, in the owning bone's space when weighted.</summary>
	private static float[] DeformPose( DeformTimeline timeline )
	{
		EditorVertexAttachment attachment = timeline.Attachment;
		// Two floats per row, X then Y interleaved; 3 rows give length 6, with row 1 at [2] and
		// [3].
		float[] pose = new float[timeline.Vertices.Count * 2];

		for ( int i = 0; i < timeline.Vertices.Count; i++ )
		{
			EditorVertex vertex = timeline.Vertices[i];
			EditorBone? bone = timeline.Bones[i];

			// Weighted rows read CurrentBoneDeform by (vertex, bone) and unweighted rows read
			// CurrentDeform by vertex. A missing dictionary or a missing entry counts as a zero
			// offset.
			Vector2F deform = bone != null
				? attachment.CurrentBoneDeform?.GetValueOrDefault( (vertex, bone) ) ?? Vector2F.Zero
				: attachment.CurrentDeform?.GetValueOrDefault( vertex ) ?? Vector2F.Zero;

			pose[i * 2] = deform.X;
			pose[i * 2 + 1] = deform.Y;
		}

		return pose;
	}

	/// <summary>Adds one interpolated key to a flat curve, at already-quantized time.</summary>
	private static void Key( FCurve<float> curve, double time, float value, bool stepped = false )
	{
		// Stepped keys hold their value until the next key. They are used for integer and boolean
		// channels.
		curve.AddKeyframe( new Keyframe<float>( time, value ) { Interpolation = stepped ? KeyframeInterpolation.Stepped : KeyframeInterpolation.Interpolated } );
	}

	/// <summary>Bakes the item's current pose into its timeline at <paramref name="time"/>, creating the
	/// timeline if needed (mid-curve keys are set rather than appended). <paramref name="created"/> is
	/// whether the timeline is new to the animation.</summary>
	public static EditorTimeline Insert( EditorAnimation animation, IEditorType item, KeyframeProperty property, double time, out bool created )
	{
		// create is true, so a timeline exists for any pair that Handles accepts.
		var timeline = Find( animation, item, property, true, out created )!;

		switch ( timeline )
		{
			case DrawOrderTimeline draw:
				var model = (EditorModel)item;
				// ToList copies the order, so later reordering of DrawOrder leaves the key
				// unchanged. Orders cannot blend, so the key is stepped.
				draw.Keys.AddKeyframe( new Keyframe<List<EditorSlot>>( time, model.DrawOrder.ToList() ) { Interpolation = KeyframeInterpolation.Stepped } );
				break;

			case EventTimeline events:
				var @event = (EditorEvent)item;
				// All events at one time share a single keyframe that holds a list. The list is
				// rebuilt keeping other events' keys, dropping this event's old key and appending
				// a fresh key with its current values, then written at that time.
				events.Keys.TryFindKeyframe( time, out var existingKeys );
				var keys = new List<EditorEventKey>();
				if ( existingKeys?.Value != null )
				{
					foreach ( var key in existingKeys.Value )
						if ( key.Event != @event ) keys.Add( key );
				}
				keys.Add( new EditorEventKey { Event = @event, Int = @event.CurrentInt, Float = @event.CurrentFloat, String = @event.CurrentString, Volume = @event.CurrentVolume, Balance = @event.CurrentBalance } );
				events.Keys.AddKeyframe( new Keyframe<List<EditorEventKey>>( time, keys ) { Interpolation = KeyframeInterpolation.Stepped } );
				break;

			case DeformTimeline deform:
				var pose = DeformPose( deform );
				// The deform curve's value is an index into Offsets, not an offset. If a key
				// already exists at this time, its rounded value picks the array to overwrite: a
				// value of 2.0 replaces Offsets[2]. An index outside the list is ignored.
				if ( deform.Curve.TryFindKeyframe( time, out var current ) )
				{
					int index = (int)Math.Round( current!.Value );
					if ( index >= 0 && index < deform.Offsets.Count ) deform.Offsets[index] = pose;
				}
				else
				{
					// The key stores Offsets.Count before the Add, so it points at the pose
					// appended next. With 3 offsets, the key value is 3 and the pose becomes
					// Offsets[3].
					Key( deform.Curve, time, deform.Offsets.Count );
					deform.Offsets.Add( pose );
					KeyEdit.SyncDeform( deform );
				}
				break;

			case IkConstraintTimeline ik:
				var constraint = ik.Constraint;
				// Mix and softness interpolate. Bend direction, compress and stretch are stepped,
				// and the booleans are stored as 1 or 0.
				Key( ik.Mix, time, constraint.CurrentMix );
				Key( ik.Softness, time, constraint.CurrentSoftness );
				Key( ik.BendDirection, time, constraint.CurrentBendDirection, stepped: true );
				Key( ik.Compress, time, constraint.CurrentCompress ? 1 : 0, stepped: true );
				Key( ik.Stretch, time, constraint.CurrentStretch ? 1 : 0, stepped: true );
				break;

			case TransformConstraintTimeline tf:
				var transform = tf.Constraint;
				Key( tf.RotateMix, time, transform.CurrentRotateMix );
				Key( tf.TranslateMix, time, transform.CurrentTranslateMix );
				Key( tf.ScaleMix, time, transform.CurrentScaleMix );
				Key( tf.ShearMix, time, transform.CurrentShearMix );
				break;

			case PathPositionTimeline position:
				Key( position.Position, time, position.Constraint.CurrentPosition );
				break;

			case PathSpacingTimeline spacing:
				Key( spacing.Spacing, time, spacing.Constraint.CurrentSpacing );
				break;

			case PathMixTimeline mix:
				// Only the rotate and translate mixes are keyed for path mix.
				Key( mix.RotateMix, time, mix.Constraint!.CurrentRotateMix );
				Key( mix.TranslateMix, time, mix.Constraint!.CurrentTranslateMix );
				break;
		}

		return timeline;
	}

	/// <summary>Where the item's pose stands against its animation at <paramref name="time"/>: keyed and
	/// matching, keyed but edited since (<see cref="KeyframeState.PendingKeyframe"/>), or unkeyed.</summary>
	public static KeyframeState State( EditorAnimation animation, IEditorType item, KeyframeProperty property, double time )
	{
		// create is false, so asking for a state never adds a timeline.
		var timeline = Find( animation, item, property, false, out _ );
		// One event timeline holds keys for every event, so an event counts as keyed only if the
		// keyframe at this time holds a key for that event. Other timelines use KeyframedAt.
		bool keyed = timeline is EventTimeline events
			? events.Keys.TryFindKeyframe( time, out var keys ) && keys.Value != null && keys.Value.Any( x => x.Event == item )
			: timeline != null && timeline.KeyframedAt( time ) != KeyframeState.NotKeyframed;

		// A pending edit outranks keyed. A keyed item whose Current values have drifted, or an
		// unkeyed item that differs from its setup or animated value, reports PendingKeyframe.
		if ( Changed( timeline, item, property, time ) ) return KeyframeState.PendingKeyframe;
		return keyed ? KeyframeState.Keyframed : KeyframeState.NotKeyframed;
	}

	/// <summary>
	/// 0.5 and 0.50005 count as equal; 0.5 and 0.5002 differ.
	/// </summary>
	private static bool Differs( float a, float b ) => Math.Abs( a - b ) > EPSILON;

	/// <summary>The value of a flat curve at <paramref name="time"/>, or the provided setup value when the
	/// curve is missing or empty.</summary>
	private static float ValueAt( FCurve<float>? curve, double time, float setup )
	{
		// With no Mix curve, for example, the current mix is compared against the constraint's
		// setup Mix.
		return curve != null && curve.Count > 0 ? curve.DetermineValueAtTime( time ) : setup;
	}

	/// <summary>Whether an item's pose currently differs from the pose its animation has at
	/// <paramref name="time"/> — timeline or no timeline.</summary>
	private static bool Changed( EditorTimeline? timeline, IEditorType item, KeyframeProperty property, double time )
	{
		switch ( item )
		{
			case EditorModel model when property == KeyframeProperty.Model_DrawOrder:
			{
				// Before the first key, or with no keys, the expected order is model.Slots. From
				// the first key on, it is the stepped curve value. The comparison goes element by
				// element in order.
				var animated = ((DrawOrderTimeline?)timeline)?.Keys;
				var at = animated != null && animated.Count > 0 && time >= animated.Keyframes[0].Time
					? animated.DetermineValueAtTime( time, KeyframeInterpolation.Stepped ) : null;
				return !model.DrawOrder.SequenceEqual( at ?? model.Slots );
			}

			case EditorEvent @event:
			{
				// Compares against this event's key at exactly this time if there is one,
				// otherwise against the event's setup fields. Ints and strings must match exactly,
				// and floats go through Differs.
				EditorEventKey? match = null;
				if ( timeline is EventTimeline events && events.Keys.TryFindKeyframe( time, out var keys ) )
					match = keys.Value?.FirstOrDefault( x => x.Event == @event );
				if ( match != null )
					return @event.CurrentInt != match.Int || Differs( @event.CurrentFloat, match.Float ) || @event.CurrentString != match.String || Differs( @event.CurrentVolume, match.Volume ) || Differs( @event.CurrentBalance, match.Balance );
				return @event.CurrentInt != @event.Int || Differs( @event.CurrentFloat, @event.Float ) || @event.CurrentString != @event.String || Differs( @event.CurrentVolume, @event.Volume ) || Differs( @event.CurrentBalance, @event.Balance );
			}

			case EditorVertexAttachment attachment when timeline is DeformTimeline deform:
			{
				// Every current float is compared to the evaluated pose. A null result, or an
				// array shorter than the current pose, counts as 0 for the missing values.
				float[]? evaluated = deform.Evaluate( time );
				float[] current = DeformPose( deform );
				for ( int i = 0; i < current.Length; i++ )
					if ( Differs( current[i], evaluated != null && i < evaluated.Length ? evaluated[i] : 0 ) ) return true;
				return false;
			}

			case EditorVertexAttachment attachment:
			{
				// No timeline: any deformation at all is a change (it would bake as a new key).
				bool any = attachment.DeformAttachment.CurrentDeform?.Values.Any( v => Differs( v.X, 0 ) || Differs( v.Y, 0 ) ) == true
					|| attachment.DeformAttachment.CurrentBoneDeform?.Values.Any( v => Differs( v.X, 0 ) || Differs( v.Y, 0 ) ) == true;
				return any;
			}

			case EditorIkConstraint c:
			{
				// The bend direction curve value is truncated to an int. Compress and stretch
				// count as true when the value is nonzero.
				var t = (IkConstraintTimeline?)timeline;
				return Differs( c.CurrentMix, ValueAt( t?.Mix, time, c.Mix ) )
					|| Differs( c.CurrentSoftness, ValueAt( t?.Softness, time, c.Softness ) )
					|| c.CurrentBendDirection != (int)ValueAt( t?.BendDirection, time, c.BendDirection )
					|| c.CurrentCompress != (ValueAt( t?.Compress, time, c.Compress ? 1 : 0 ) != 0)
					|| c.CurrentStretch != (ValueAt( t?.Stretch, time, c.Stretch ? 1 : 0 ) != 0);
			}

			case EditorTransformConstraint c:
			{
				var t = (TransformConstraintTimeline?)timeline;
				return Differs( c.CurrentRotateMix, ValueAt( t?.RotateMix, time, c.RotateMix ) )
					|| Differs( c.CurrentTranslateMix, ValueAt( t?.TranslateMix, time, c.TranslateMix ) )
					|| Differs( c.CurrentScaleMix, ValueAt( t?.ScaleMix, time, c.ScaleMix ) )
					|| Differs( c.CurrentShearMix, ValueAt( t?.ShearMix, time, c.ShearMix ) );
			}

			case EditorPathConstraint path:
			{
				// The property picks the channel. Anything other than position or spacing compares
				// the rotate and translate mixes, with the constraint's setup values as fallbacks.
				var mix = timeline as PathMixTimeline;
				return property switch
				{
					KeyframeProperty.Path_Position => Differs( path.CurrentPosition, ValueAt( (timeline as PathPositionTimeline)?.Position, time, path.Position ) ),
					KeyframeProperty.Path_Spacing => Differs( path.CurrentSpacing, ValueAt( (timeline as PathSpacingTimeline)?.Spacing, time, path.Spacing ) ),
					_ => Differs( path.CurrentRotateMix, ValueAt( mix?.RotateMix, time, path.RotateMix ) ) || Differs( path.CurrentTranslateMix, ValueAt( mix?.TranslateMix, time, path.TranslateMix ) )
				};
			}

			// Other item types never report a change.
			default: return false;
		}
	}
}
