/*
 * Creates IK, transform or path constraints on the bones selected when the operator starts.
 * Problem checks the mode and the selection and feeds CanActivate, Activated captures the bones
 * once, and HoverTest filters what a click may land on. Selected and Clicked each pick or make a
 * target and pass it to Create or CreatePath, which build the constraint and hand it to Finish to
 * add it to the file. Every builder reads the model from the first captured bone, so they rely on
 * the non-empty selection that Problem demanded at activation.
 */
using System.Linq;
using Nucleus.Common;
using Nucleus.Types;

namespace Nucleus.ModelEditor.UI.Operators;

public enum NewConstraintKind { IK, Transform, Path }

public class NewConstraintOperator : Operator
{
    public NewConstraintKind Kind;
    private List<EditorBone> bones = [];

    /// <summary>
    /// Any kind other than IK and Transform is named as a path constraint.
    /// </summary>
    public override string Name => Kind switch
    {
        NewConstraintKind.IK => "New IK Constraint",
        NewConstraintKind.Transform => "New Transform Constraint",
        _ => "New Path Constraint",
    };
    public override bool OverrideSelection => true;
    // the empty-click "make a target here" is for IK/Transform; a left-click on a
    // path picks a slot or a path attachment and won't ever match.
    public override bool AcceptsEmptyClick => Kind != NewConstraintKind.Path;
    /// <summary>
    /// Path constraints target a slot, so only slots and path attachments can be picked; the other
    /// kinds pick bones.
    /// </summary>
    public override Type[] SelectableTypes => Kind switch
    {
        NewConstraintKind.Path => [typeof(EditorSlot), typeof(EditorPathAttachment)],
        _ => [typeof(EditorBone)],
    };

    private static List<EditorBone> SelectedBones()
        => [.. ModelEditor.Active.SelectedObjects.OfType<EditorBone>()];

    /// <summary>
    /// Returns the message to show, or null when the kind can be made from the current selection.
    /// For IK, two bones pass only when one is the direct parent of the other in either order: with
    /// A the parent of B, both [A, B] and [B, A] pass, while a grandparent and grandchild fail.
    /// </summary>
    public static string? Problem(NewConstraintKind kind)
    {
        if (ModelEditor.Active.AnimationMode) return "Constraints are made in setup mode.";
        List<EditorBone> bones = SelectedBones();
        if (bones.Count == 0) return "Select the bones to constrain first.";
        if (kind == NewConstraintKind.IK)
        {
            if (bones.Count > 2)
                return "An IK constraint takes one bone, or a bone and one of its children.";
            if (bones.Count == 2 && bones[0].Parent != bones[1] && bones[1].Parent != bones[0])
                return "For two bones, select a bone and one of its children.";
        }
        return null;
    }
    public override bool CanActivate(out string? reason)
    {
        reason = Problem(Kind);
        return reason == null;
    }
    protected override void Activated()
    {
        bones = SelectedBones();
        // For two related bones, the order is part of the constraint: which bone is
        // driven against which. Keep it selection-independent by listing the parent
        // first, then the child.
        if (Kind == NewConstraintKind.IK && bones.Count == 2 && bones[0].Parent == bones[1])
            bones.Reverse();
    }

    /// <summary>
    /// The walk starts at the bone itself, so a constrained bone counts as descending from the
    /// constrained set, as does any bone below one. Example: constrained A with chain A, B, C gives
    /// true for A, B and C.
    /// </summary>
    private bool DescendsFromConstrained(EditorBone bone)
    {
        for (EditorBone? parent = bone; parent != null; parent = parent.Parent)
            if (bones.Contains(parent)) return true;
        return false;
    }
    /// <summary>
    /// For IK a constrained bone stays clickable because clicking it makes a new target at its tip;
    /// for Transform the constrained bones and everything below them are refused.
    /// </summary>
    public override bool HoverTest(IEditorType? type) => type switch
    {
        EditorBone bone => Kind == NewConstraintKind.IK
            ? bones.Contains(bone) || !DescendsFromConstrained(bone)
            : !DescendsFromConstrained(bone),
        EditorSlot or EditorPathAttachment => Kind == NewConstraintKind.Path,
        // clicking empty canvas makes a fresh target for IK/Transform, it's a legal click
        null => true,
        _ => false,
    };
    public override void Selected(ModelEditor editor, IEditorType? type)
    {
        if (!HoverTest(type)) return;
        switch (type)
        {
            // Only reachable for IK, since HoverTest refuses constrained bones for the other
            // kinds. LocalToWorld(Length, 0) is the bone's tip, a point one bone length along its
            // own x axis.
            case EditorBone bone when bones.Contains(bone):
                Vector2F endPos = bone.WorldTransform.LocalToWorld(bone.Length, 0);
                Create(editor, NewTarget(editor, endPos));
                break;
            case EditorBone bone:
                Create(editor, bone);
                break;
            case EditorSlot slot:
                CreatePath(editor, slot);
                break;
            case EditorPathAttachment attachment:
                // A path attachment stands in for the slot that holds it.
                CreatePath(editor, attachment.Slot);
                break;
        }
    }
    public override void Clicked(ModelEditor editor, Vector2F mousePos)
    {
        // Path constraints have no empty-click target, and the check on ActiveOperator keeps a
        // click from acting after this operator has been replaced.
        if (Kind == NewConstraintKind.Path || editor.File.ActiveOperator != this) return;
        // The screen position is turned into grid coordinates before NewTarget treats it as a
        // world position.
        EditorBone target = NewTarget(editor, editor.Editor.ScreenToGrid(mousePos));
        Create(editor, target);
        Deactivate(completed: true);
    }

    /// <summary>Adds a target bone under the root at the given world position and
    /// returns it, so a constraint can be dropped where the user clicked instead of
    /// on top of the bone it is being made from.</summary>
    private EditorBone NewTarget(ModelEditor editor, Vector2F world)
    {
        EditorModel model = bones[0].Model;
        EditorBone target = editor.File.AddBone(model, model.Root).ResultOrThrow;
        // The click is in world space, but the new bone's translation is set in the root's local
        // space, so the point is converted first.
        Vector2F local = model.Root.WorldTransform.WorldToLocal(ref world);
        // The bone is registered with editor.Actions before its translation is edited, and
        // NotifyTransformed follows the edits.
        editor.Actions.TrackTransform(target);
        target.EditTranslationX(local.X, UserTransformMode.LocalSpace);
        target.EditTranslationY(local.Y, UserTransformMode.LocalSpace);
        editor.File.NotifyTransformed(target);
        return target;
    }

    private void Create(ModelEditor editor, EditorBone target)
    {
        EditorModel model = bones[0].Model;
        // Any kind other than IK becomes a transform constraint here, since path constraints go
        // through CreatePath.
        EditorConstraint constraint = Kind == NewConstraintKind.IK
            ? new EditorIkConstraint { Target = target, Name = EditorFile.UniqueConstraintName(model, "ik") }
            : new EditorTransformConstraint { Target = target, Name = EditorFile.UniqueConstraintName(model, "transform") };
        Finish(editor, constraint);
    }
    private void CreatePath(ModelEditor editor, EditorSlot slot)
    {
        Finish(editor, new EditorPathConstraint { Target = slot, Name = EditorFile.UniqueConstraintName(bones[0].Model, "path") });
    }
    private void Finish(ModelEditor editor, EditorConstraint constraint)
    {
        constraint.Model = bones[0].Model;
        // The constraint gets its own copy of the bone list, so it shares no list with this
        // operator.
        constraint.Bones = [.. bones];
        editor.File.AddConstraint(constraint);
        // selection is refused while this operator is still active, so the constraint is shown next frame
        MainThread.RunASAP(() => editor.SelectObject(constraint, focusOutliner: false));
    }
}
