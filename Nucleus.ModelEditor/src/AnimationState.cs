/*
 * Snapshots an EditorAnimation so that an undo or redo step can later check whether the animation
 * changed and put it back. The snapshot holds its timeline list, each curve's keyframes from
 * SaveKeyframes, each deform timeline's offsets, the bones separated per keyframe property and the
 * separated color slots. Capture builds the snapshot. Matches walks the live animation in the same
 * timeline-then-curve order and compares it with the snapshot. Restore writes the snapshot back,
 * notifies the active file only of separation flags that actually flipped, then marks the
 * animation edited and queues an update, so ModelEditor.Active must be set when it runs.
 */
namespace Nucleus.ModelEditor;

using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Models;

public class AnimationState
{
    private readonly EditorAnimation animation;
    private readonly EditorTimeline[] timelines;
    /// <summary>
    /// Curves are stored in the order the timelines yield them, and Matches pairs each live curve
    /// with its snapshot by that index.
    /// </summary>
    private readonly (IFCurve Curve, object Snapshot)[] curves;
    private readonly Dictionary<KeyframeProperty, EditorBone[]> separated;
    private readonly (DeformTimeline Timeline, float[][] Offsets)[] deforms;
    private readonly EditorSlot[] separatedColors;
    /// <summary>
    /// Private, so Capture is the only way to build a snapshot.
    /// </summary>
    private AnimationState( EditorAnimation animation,
                            EditorTimeline[] timelines,
                            (IFCurve Curve, object Snapshot)[] curves,
                            Dictionary<KeyframeProperty, EditorBone[]> separated )
    {
        this.animation = animation;
        this.timelines = timelines;
        this.curves = curves;
        this.separated = separated;
        this.separatedColors = animation.SeparatedColors.ToArray();

        var deforms = new List<(DeformTimeline, float[][])>();
        // Only DeformTimeline instances get their offsets recorded; every other timeline is
        // covered through its curves alone.
        foreach( var timeline in timelines )
        {
            if( timeline is DeformTimeline deform )
            {
                deforms.Add( (deform, deform.Offsets.ToArray()) );
            }
        }
        this.deforms = deforms.ToArray();
    }

    public static AnimationState Capture( EditorAnimation animation )
    {
        // The timeline list is copied, so Matches can detect timelines that were added, removed or
        // reordered by comparing references in sequence.
        var timelines = animation.Timelines.ToArray();

        var curves = new List<(IFCurve, object)>();
        foreach( var timeline in animation.Timelines )
        {
            foreach( var curve in timeline.GetCurves() )
            {
                curves.Add( (curve, curve.SaveKeyframes()) );
            }
        }

        return new AnimationState(
                animation,
                timelines,
                curves.ToArray(),
                animation.SeparatedProperties.ToDictionary( x => x.Key, x => x.Value.ToArray() ) );
    }

    /// <summary>
    /// True if the animation hasn't been changed this undo step/this redo step.
    /// </summary>
    public bool Matches( EditorAnimation now )
    {
        // The animation is compared by reference, and timelines are compared by reference in
        // order.
        if( now != animation || !now.Timelines.SequenceEqual( timelines ) )
        {
            return false;
        }

        var i = 0;
        foreach( var curve in now.Timelines.SelectMany( x => x.GetCurves() ) )
        {
            // The i bound catches a live animation that yields more curves than were captured.
            if( i >= this.curves.Length || this.curves[i].Curve != curve || !curve.MatchesKeyframes( this.curves[i].Snapshot ) )
            {
                return false;
            }

            i++;
        }

        // A live animation that yields fewer curves than were captured ends with i short of the
        // length.
        if( i != this.curves.Length )
        {
            return false;
        }

        foreach( var value in deforms )
        {
            if( !value.Timeline.Offsets.SequenceEqual( value.Offsets ) )
            {
                return false;
            }
        }

        // Properties with empty bone sets are ignored on both sides, so an empty set counts as
        // absent; e.g. snapshot {Rotate: []} against live {} gives counts 0 and 0 and passes.
        var now2 = new List<KeyValuePair<KeyframeProperty, HashSet<EditorBone>>>();
        foreach( var pair in now.SeparatedProperties )
        {
            if( pair.Value.Count > 0 )
            {
                now2.Add( pair );
            }
        }

        if( now2.Count != separated.Count( x => x.Value.Length != 0 ) )
        {
            return false;
        }

        foreach( var pair in now2 )
        {
            // SetEquals ignores bone order, so only membership per property matters.
            if( !separated.TryGetValue( pair.Key, out var it ) || !pair.Value.SetEquals( it ) )
            {
                return false;
            }
        }

        return now.SeparatedColors.SetEquals( separatedColors );
    }

    public void Restore()
    {
        var file = ModelEditor.Active.File;

        #region Record what's separated before restoring.

        // backwards holds the (property, bone) pairs separated before restoring and forwards holds
        // them after, so that only real changes are notified.
        var backwards = new HashSet<( KeyframeProperty property, EditorBone bone )>();
        var forwards = new HashSet<( KeyframeProperty property, EditorBone bone )>();
        foreach( var pair in this.animation.SeparatedProperties )
        {
            foreach( var bone in pair.Value )
            {
                backwards.Add( (pair.Key, bone) );
            }
        }

        #endregion
        #region Restore state.

        // The timeline list is restored before any curve keyframes are reloaded.
        this.animation.Timelines.Clear();
        this.animation.Timelines.AddRange( this.timelines );

        foreach( var value in this.curves )
        {
            value.Curve.LoadKeyframes( value.Snapshot );
        }

        foreach( var value in this.deforms )
        {
            value.Timeline.Offsets = value.Offsets.ToList();
        }

        this.animation.SeparatedProperties.Clear();
        foreach( var pair in this.separated )
        {
            // Each entry gets a fresh HashSet so the snapshot arrays stay unshared and the same
            // state can be restored again.
            this.animation.SeparatedProperties[ pair.Key ] = new HashSet<EditorBone>( pair.Value );
        }

        #endregion
        #region Send action notifications of exactly what's changed.

        foreach( var pair in this.animation.SeparatedProperties )
        {
            foreach( var bone in pair.Value )
            {
                forwards.Add( (pair.Key, bone) );
            }
        }

        // Only pairs in exactly one of the two sets are notified, with true when newly separated;
        // e.g. before {(Rotate, A)} and after {(Rotate, B)} notifies A with false and B with true.
        foreach( var value in backwards.Union( forwards ) )
        {
            if( backwards.Contains( value ) != forwards.Contains( value ) )
            {
                file.NotifySeparated(
                        value.bone,
                        value.property,
                        forwards.Contains( value ) );
            }
        }

        // The current colors are copied before clearing, so the same difference test can be run
        // for color slots.
        var colors = this.animation.SeparatedColors.ToHashSet();
        this.animation.SeparatedColors.Clear();
        this.animation.SeparatedColors.UnionWith( this.separatedColors );
        foreach( var value in colors.Union( this.separatedColors ) )
        {
            if( colors.Contains( value ) != this.animation.SeparatedColors.Contains( value ) )
            {
                file.NotifyColorSeparated( value, this.animation.SeparatedColors.Contains( value ) );
            }
        }

        // These notifications run after all separation notifications.
        file.NotifyAnimationEdited( this.animation );
        ModelEditor.Active.QueueAnimationUpdate();

        #endregion
    }
}
