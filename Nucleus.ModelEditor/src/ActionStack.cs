/*
 * Records editor changes as undoable actions. Callers either push redo/undo pairs directly or
 * register items to track. A tracked item is snapshotted when tracking starts and compared again
 * at flush, so only real changes become steps. Every step queued between flushes, including those
 * made from tracked items, goes into one action named after the first step pushed. Undo and Redo
 * flush first, then run handlers with pushes suppressed, move the action between the two stacks
 * and bump Version; Think drives flushing from the mouse state each frame.
 */
namespace Nucleus.ModelEditor;

/// <summary>
/// An undo/redo action "stack" that supports batched edits.
/// </summary>
public class ActionStack
{
    /// <summary>
    /// Finished actions, newest on top; Top, UndoCount and Undo read from here.
    /// </summary>
    private Nucleus.UI.MaxStack<ActionStackData> DidActions =
        new Nucleus.UI.MaxStack<ActionStackData>(256);
    /// <summary>
    /// Actions undone and not yet redone. Any newly flushed action empties this, so the redo
    /// history is lost once a fresh edit is recorded.
    /// </summary>
    private Stack<ActionStackData> UndidActions = new Stack<ActionStackData>();

    /// <summary>
    /// Steps queued since the last flush. batchName holds the name of the first one pushed and
    /// becomes the name of the whole action.
    /// </summary>
    private readonly List<ActionStackStep> batch = new List<ActionStackStep>();
    /// <summary>
    /// Each tracked item is paired with the snapshot taken at its first TrackTransform call in the
    /// current gesture; the after state is captured only at flush.
    /// </summary>
    private readonly List<(IEditorType, TransformState)> pendingTransforms = new List<(IEditorType, TransformState)>();
    private readonly List<(EditorAnimation, AnimationState)> pendingAnimations = new List<(EditorAnimation, AnimationState)>();
    private readonly List<MeshState> pendingMeshes = new List<MeshState>();
    private string? batchName;
    /// <summary>
    /// Mouse state from the previous Think call, used to delay flushing until one call after
    /// release.
    /// </summary>
    private bool wasMouseHeld;

    /// <summary>
    /// True only while an undo or redo handler runs. Push and the Track methods return early then,
    /// so restoring state records no new steps.
    /// </summary>
    public bool Applying { get; private set; }

    public event Action? Applied;

    /// <summary>
    /// Increments on every undo, redo and recorded action, so callers can detect history changes by
    /// comparing numbers.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// The action that the next "Ctrl+Z" will undo (or null).
    /// </summary>
    public object? Top => DidActions.Count > 0
        ? DidActions.Peek()
        : null;

    /// <summary>
    /// True when actions are queued or transforms are being tracked and not
    /// yet flushed, or false otherwise.
    /// </summary>
    public bool HasPending =>
        batch.Count > 0 ||
        pendingTransforms.Count > 0 ||
        pendingAnimations.Count > 0 ||
        pendingMeshes.Count > 0;

    public int UndoCount => DidActions.Count;

    public int RedoCount => UndidActions.Count;

    /// <summary>Queues a change, to be grouped into one undoable action.</summary>
    public void Push(string name, Action redo, Action undo)
    {
        Push(null, name, redo, undo);
    }

    /// <summary>
    /// Queues a change. Changes with the same non-null key keep the first undo
    /// handler and use the newest redo handler.
    /// </summary>
    public void Push(object? key, string name, Action redo, Action undo)
    {
        // Steps pushed by handlers while Apply runs are dropped here.
        if (Applying)
        {
            return;
        }

        if (batchName == null)
        {
            batchName = name;
        }

        if (key != null)
        {
            // Example: a drag pushes key K three times, with redo handlers R1, R2, R3 and undo
            // handler U1. The batch keeps one step holding U1 and R3, so undo returns to the state
            // before the drag and redo to its end.
            int existing = batch.FindIndex(x => Equals(x.Key, key));
            if (existing >= 0)
            {
                batch[existing] = batch[existing] with { Redo = redo };
                return;
            }
        }

        batch.Add(new ActionStackStep(key, redo, undo));
    }

    public void Undo()
    {
        // Flushing first turns any pending edit into an action, so this undo reverts that edit
        // rather than an older one.
        Flush();
        if (DidActions.Count <= 0)
        {
            return;
        }

        var action = DidActions.Pop();
        Version++;
        Apply(action.Undo);
        UndidActions.Push(action);
        Logs.Info("Undo: " + action.Name);
    }

    public void Redo()
    {
        Flush();
        if (UndidActions.Count <= 0)
        {
            return;
        }

        var action = UndidActions.Pop();
        Version++;
        Apply(action.Redo);
        DidActions.Push(action);
        Logs.Info("Redo: " + action.Name);
    }

    /// <summary>Applies an undo/redo handler with push tracking disabled.</summary>
    private void Apply(Action action)
    {
        Applying = true;
        try
        {
            // The finally block clears Applying even if the handler throws; Applied fires only
            // when the handler returns normally.
            action();
        }
        finally
        {
            Applying = false;
        }

        Applied?.Invoke();
    }

    /// <summary>Discards undo history and any pending changes.</summary>
    public void Clear()
    {
        // Pending snapshots are dropped, not recorded.
        pendingTransforms.Clear();
        pendingAnimations.Clear();
        pendingMeshes.Clear();
        batch.Clear();
        batchName = null;
        DidActions.Clear();
        UndidActions.Clear();
    }

    /// <summary>
    /// Starts tracking a transform-gizmo edit. Once the mouse lifts, the
    /// change is checked and added as one undoable action (items that changed
    /// nothing are skipped).
    /// </summary>
    public void TrackTransform(IEditorType item)
    {
        if (Applying)
        {
            return;
        }

        // A second call for the same item within one gesture is ignored, which keeps the earliest
        // before-state.
        foreach (var pending in pendingTransforms)
        {
            if (pending.Item1 == item)
            {
                return;
            }
        }

        pendingTransforms.Add((item, TransformState.Capture(item)));
    }

    /// <summary>Starts tracking an animation key edit.</summary>
    public void TrackAnimation(EditorAnimation? animation)
    {
        // A null animation is ignored; otherwise this works like TrackTransform.
        if (Applying || animation == null)
        {
            return;
        }

        foreach (var pending in pendingAnimations)
        {
            if (pending.Item1 == animation)
            {
                return;
            }
        }

        pendingAnimations.Add((animation, AnimationState.Capture(animation)));
    }

    /// <summary>Starts tracking a mesh edit.</summary>
    public void TrackMesh(EditorVertexAttachment? attachment)
    {
        if (Applying || attachment == null)
        {
            return;
        }

        foreach (var pending in pendingMeshes)
        {
            if (pending.Attachment == attachment)
            {
                return;
            }
        }

        pendingMeshes.Add(MeshState.Capture(attachment));
    }

    /// <summary>
    /// Once the mouse lifts, flushes any pending info into one collective action.
    /// </summary>
    public void Think(bool mouseHeld)
    {
        // Trace for held, held, released, released: on the release call wasMouseHeld is true, so
        // it skips; the next call sees both false and flushes. Flush also runs on every idle call
        // and records nothing when nothing is pending.
        if (!mouseHeld && !wasMouseHeld)
        {
            Flush();
        }

        wasMouseHeld = mouseHeld;
    }

    /// <summary>
    /// Flushes pending changes into a new collective action, and records any
    /// other pending changes as new actions.
    /// </summary>
    public void Flush()
    {
        if (pendingTransforms.Count > 0)
        {
            var changed = new List<(IEditorType Item, TransformState Before, TransformState After)>();
            foreach (var pending in pendingTransforms)
            {
                var after = TransformState.Capture(pending.Item1);
                // Items whose full snapshot is unchanged are left out, so clicking the gizmo
                // without dragging records nothing.
                if (!pending.Item2.Equals(after))
                {
                    changed.Add((pending.Item1, pending.Item2, after));
                }
            }

            pendingTransforms.Clear();
            if (changed.Count > 0)
            {
                // One changed item gives a label such as "Transform Arm"; three items give
                // "Transform 3 items".
                string label = changed.Count == 1
                    ? "Transform " + changed[0].Item1.GetName()
                    : $"Transform {changed.Count} items";

                // This only queues a step. If the batch already has a name, that name wins over
                // this label.
                Push(label,
                    () =>
                    {
                        foreach (var entry in changed)
                        {
                            entry.After.Restore(entry.Item);
                        }
                    },
                    () =>
                    {
                        foreach (var entry in changed)
                        {
                            entry.Before.Restore(entry.Item);
                        }
                    });
            }
        }

        if (pendingAnimations.Count > 0)
        {
            foreach (var pending in pendingAnimations)
            {
                // Matches compares the stored snapshot with the animation's current state, and
                // unchanged animations add no step.
                if (pending.Item2.Matches(pending.Item1))
                {
                    continue;
                }

                var after = AnimationState.Capture(pending.Item1);
                // Each changed animation becomes its own step in the same batch. Redo restores the
                // state captured here and undo restores the earlier snapshot.
                Push("Edit " + pending.Item1.Name + " keys",
                    after.Restore,
                    pending.Item2.Restore);
            }

            pendingAnimations.Clear();
        }

        if (pendingMeshes.Count > 0)
        {
            foreach (var pending in pendingMeshes)
            {
                if (pending.Matches(pending.Attachment))
                {
                    continue;
                }

                // Uses the same pattern as animations, one step per changed attachment.
                var after = MeshState.Capture(pending.Attachment);
                var attachment = pending.Attachment;
                Push("Edit mesh " + attachment.GetName(),
                    after.Restore,
                    pending.Restore);
            }

            pendingMeshes.Clear();
        }

        // If no steps are queued, even after the tracked snapshots, no action is recorded and
        // Version stays the same.
        if (batch.Count == 0)
        {
            return;
        }

        // The array copy lets the lambdas keep these steps after the batch list is cleared and
        // reused.
        var steps = batch.ToArray();
        string? name = batchName;
        batch.Clear();
        batchName = null;

        // A new action makes the redo history invalid.
        UndidActions.Clear();
        Version++;
        // batchName is never null here, because Push sets it before adding the first step.
        DidActions.Push(new ActionStackData(
            name!,
            () =>
            {
                foreach (var step in steps)
                {
                    step.Redo();
                }
            },
            () =>
            {
                // Undo walks the steps in reverse, so later steps that built on earlier ones are
                // reverted first.
                for (int i = steps.Length - 1; i >= 0; i--)
                {
                    steps[i].Undo();
                }
            }));
    }
}

/// <summary>
/// Name is used in the undo and redo log lines. Redo and Undo run all of an action's steps.
/// </summary>
public record ActionStackData(string Name, Action Redo, Action Undo);

/// <summary>
/// Key is null for unkeyed steps, which are never merged.
/// </summary>
internal record ActionStackStep(object? Key, Action Redo, Action Undo);

/// <summary>
/// A snapshot of an editor item's transform components, used to detect and
/// revert gizmo edits.
/// </summary>
public readonly struct TransformState : IEquatable<TransformState>
{
    /// <summary>
    /// For bones this holds 14 values: the setup pose, then the current pose, each as position X/Y,
    /// rotation, scale X/Y and shear X/Y. For other items it holds 7 values in the same order, with
    /// translation and rotation in local space.
    /// </summary>
    private readonly float[] values;
    /// <summary>
    /// Records whether the values were read directly from bone fields; two snapshots with different
    /// flags never compare equal.
    /// </summary>
    private readonly bool raw;

    private TransformState(float[] values, bool raw)
    {
        this.values = values;
        this.raw = raw;
    }

    /// <summary>Captures an item's current transform.</summary>
    public static TransformState Capture(IEditorType item)
    {
        // Bones are read field by field, so both setup and current values are restored exactly
        // rather than through the edit methods.
        if (item is EditorBone bone)
        {
            return new TransformState(
            [
                bone.SetupPositionX,
                bone.SetupPositionY,
                bone.SetupRotation,
                bone.SetupScaleX,
                bone.SetupScaleY,
                bone.SetupShearX,
                bone.SetupShearY,
                bone.PositionX,
                bone.PositionY,
                bone.Rotation,
                bone.ScaleX,
                bone.ScaleY,
                bone.ShearX,
                bone.ShearY
            ], raw: true);
        }

        return new TransformState(
        [
            item.GetTranslationX(UserTransformMode.LocalSpace),
            item.GetTranslationY(UserTransformMode.LocalSpace),
            item.GetRotation(UserTransformMode.LocalSpace),
            item.GetScaleX(),
            item.GetScaleY(),
            item.GetShearX(),
            item.GetShearY()
        ], raw: false);
    }

    public void Restore(IEditorType item)
    {
        if (raw && item is EditorBone bone)
        {
            bone.SetupPositionX = values[0];
            bone.SetupPositionY = values[1];
            bone.SetupRotation = values[2];
            bone.SetupScaleX = values[3];
            bone.SetupScaleY = values[4];
            bone.SetupShearX = values[5];
            bone.SetupShearY = values[6];
            bone.PositionX = values[7];
            bone.PositionY = values[8];
            bone.Rotation = values[9];
            bone.ScaleX = values[10];
            bone.ScaleY = values[11];
            bone.ShearX = values[12];
            bone.ShearY = values[13];
        }
        else
        {
            // Only the components the item allows are written back; the others keep their current
            // value.
            if (item.CanTranslate())
            {
                item.EditTranslationX(values[0], UserTransformMode.LocalSpace);
                item.EditTranslationY(values[1], UserTransformMode.LocalSpace);
            }

            if (item.CanRotate())
            {
                item.EditRotation(values[2], true);
            }

            if (item.CanScale())
            {
                item.EditScaleX(values[3]);
                item.EditScaleY(values[4]);
            }

            if (item.CanShear())
            {
                item.EditShearX(values[5]);
                item.EditShearY(values[6]);
            }
        }

        // Runs after either branch, so the active file is notified of every restore.
        ModelEditor.Active.File.NotifyTransformed(item);
    }

    public bool Equals(TransformState other)
    {
        // Floats are compared exactly, so any nonzero change, however small, counts as an edit.
        return raw == other.raw && values.AsSpan().SequenceEqual(other.values);
    }

    public override bool Equals(object? obj)
    {
        return obj is TransformState other
            && Equals(other);
    }

    public override int GetHashCode()
    {
        // Equal snapshots always have equal lengths, so this hash agrees with Equals, though every
        // bone snapshot hashes to 14 and every other snapshot to 7.
        return values.Length;
    }
}
