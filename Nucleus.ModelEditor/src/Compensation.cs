/*
 * Keeps a bone's child bones and rigid attachments fixed on screen while the bone is edited.
 * Capture or Hold records each item's world matrix before the edit as a Held record. After the
 * bone changes, Restore on each record turns the held world matrix back into local values relative
 * to the item's current parent. Local rotation, scale and shear come from inverting the parent's
 * 2x2 matrix, multiplying it by the held one and decomposing the result, with angles moved to the
 * turn nearest their current value. Records must be taken before the edit, because Restore reads
 * parent matrices as they are when it runs.
 */
using Nucleus.Models;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

// Holds the world transforms of a bone's children and rigid attachments, then
// writes local values back so they keep their place after the bone is edited.
public static class Compensation
{
    // World matrix of a rigid attachment on top of the given bone matrix.
    private static Transformation AttachmentWorld(EditorAttachment attachment, Transformation bone) => attachment switch
    {
        EditorRegionAttachment r => Transformation.CalculateWorldTransformation(r.Position, r.Rotation, r.Scale, Vector2F.Zero, TransformMode.Normal, bone),
        EditorVertexAttachment v => Transformation.CalculateWorldTransformation(v.Position, v.Rotation, v.Scale, Vector2F.Zero, TransformMode.Normal, bone),
        _                        => default
    };

    // An unweighted vertex attachment moves rigidly with the slot's bone and
    // its vertices are in bone space, so it compensates the same way a region
    // does. Weighted vertex attachments deform, not rigidly, so nothing is
    // held for them.
    public static Held? Hold(EditorAttachment attachment)
    {
        if (attachment is EditorVertexAttachment v && v.Weights is { Count: > 0 })
            return null;

        // Any other attachment type is skipped too, so a non-null result is always a region or
        // vertex attachment whose world matrix AttachmentWorld can build.
        if (attachment is not (EditorRegionAttachment or EditorVertexAttachment))
            return null;

        // Uses the slot bone's current world transform, so this must run before that bone is
        // changed.
        return new Held(attachment, AttachmentWorld(attachment, attachment.Slot.Bone.WorldTransform));
    }

    /// <summary>
    /// World is the item's full world matrix at the moment it was held; Restore only acts when Item
    /// is an EditorBone or an EditorAttachment.
    /// </summary>
    public readonly record struct Held(IEditorType Item, Transformation World);

    /// <summary>
    /// Appends to into without clearing it, and holds only direct children of bone and attachments
    /// in bone's own slots; anything found in skip is left out.
    /// </summary>
    public static void Capture(EditorBone bone, bool bones, bool images, ICollection<IEditorType> skip, List<Held> into)
    {
        if (bones)
            foreach (var child in bone.Children)
                if (!skip.Contains(child))
                    into.Add(new Held(child, child.WorldTransform));

        if (images)
            foreach (var slot in bone.Slots)
                foreach (var attachment in slot.Attachments)
                    if (!skip.Contains(attachment))
                    {
                        // a weighted vertex attachment deforms, compensating
                        // it non rigidly is not what this does
                        if (attachment is EditorVertexAttachment v && v.Weights is { Count: > 0 })
                            continue;

                        // A vertex attachment without weights is rigid too, so
                        // it is held the same way a region is.
                        if (attachment is EditorRegionAttachment or EditorVertexAttachment)
                            into.Add(new Held(attachment, AttachmentWorld(attachment, bone.WorldTransform)));
                    }
    }

    /// <summary>
    /// Returns the angle equal to angle modulo 360 that lies within 180 degrees of to, so a
    /// restored value does not jump by a full turn; the +540 keeps the C# remainder positive.
    /// Example: angle 350, to 10 gives (340 % 360 + 540) % 360 = 160, then 10 + 160 - 180 = -10.
    /// </summary>
    private static float Nearest(float angle, float to) => to + (((angle - to) % 360f + 540f) % 360f) - 180f;

    // This is the other way around from everything else, the angle goes to the
    // primary axis and the sign and the shear move to scale Y and shear Y.
    private static void Decompose(float ra, float rb, float rc, float rd, float shearX,
                                  out float rotation, out float scaleX, out float scaleY, out float shearY)
    {
        // scaleX is the length of the first column (ra, rc).
        scaleX = MathF.Sqrt(ra * ra + rc * rc);
        // Below this threshold the first axis has collapsed and its angle can't be read, so the
        // else branch takes the angle from the second column instead.
        if (scaleX > 0.0001f)
        {
            // A negative determinant means the matrix is mirrored; the flip goes onto scale Y so
            // scale X stays positive.
            var sign = ra * rd - rb * rc < 0 ? -1f : 1f;
            scaleY = sign * MathF.Sqrt(rb * rb + rd * rd);
            // The given shear X is kept rather than solved, so it is taken out of the first
            // column's angle. Example: the identity matrix with shearX 0 gives rotation 0, scaleX
            // 1, scaleY 1 and shearY = 90 - 90 - 0 = 0.
            rotation = NMath.ToDegrees(MathF.Atan2(rc, ra)) - shearX;
            // Shear Y is how far the second column's angle lies from the 90 degrees it would have
            // without shear, once rotation is removed.
            shearY = NMath.ToDegrees(MathF.Atan2(rd * sign, rb * sign)) - 90f - rotation;
        }
        else
        {
            // With no first axis, shear is zeroed and rotation is chosen so the second axis points
            // along the matrix's second column.
            scaleX = 0f;
            scaleY = MathF.Sqrt(rb * rb + rd * rd);
            shearY = 0f;
            rotation = 90f - NMath.ToDegrees(MathF.Atan2(rd, rb));
        }
    }

    /// <summary>
    /// Writes local values so the item's world matrix matches held.World again, solved against its
    /// parent's world matrix as it is at this call.
    /// </summary>
    public static void Restore(Held held)
    {
        var target = held.World;

        switch (held.Item)
        {
            case EditorBone bone:
                // A root bone has no parent matrix to solve against, so it is left unchanged.
                if (bone.Parent is not { } parent)
                    return;

                var parentW = parent.WorldTransform;
                // The held world position is brought into parent space and written in every
                // transform mode.
                var local = parentW.WorldToLocal(target.X, target.Y);
                bone.EditTranslationX(local.X, UserTransformMode.LocalSpace);
                bone.EditTranslationY(local.Y, UserTransformMode.LocalSpace);

                // Inherit Normal only, for the other modes only the position
                // is compensated.
                if (bone.TransformMode != TransformMode.Normal)
                    return;

                // The local matrix is the inverted parent matrix times the
                // held world matrix.
                parentW.Decompose(out var pa, out var pb, out var pc, out var pd, out _, out _);
                // pk is the reciprocal of the parent determinant; ia to id are the inverse's
                // entries without their signs, which the subtractions below supply.
                var pk = 1f / (pa * pd - pb * pc);
                var ia = pk * pd;
                var ib = pk * pb;
                var ic = pk * pc;
                var id = pk * pa;
                // ra to rd form the local 2x2 matrix, the inverse parent matrix times the held
                // world matrix.
                var ra = ia * target.A - ib * target.C;
                var rb = ia * target.B - ib * target.D;
                var rc = id * target.C - ic * target.A;
                var rd = id * target.D - ic * target.B;
                // The bone's existing shear X is passed in and kept; only rotation, both scales
                // and shear Y are solved.
                Decompose(ra, rb, rc, rd, bone.GetShearX(), out var rotation, out var sx, out var sy, out var shearY);
                // Snapped to the nearest turn, so a solved -10 on a bone now at 350 is written as
                // 350.
                bone.EditRotation(Nearest(rotation, bone.GetRotation(UserTransformMode.LocalSpace)), true);
                bone.EditScaleX(sx);
                bone.EditScaleY(sy);
                bone.EditShearY(Nearest(shearY, bone.GetShearY()));
                break;

            case EditorAttachment attachment:
                // The held world matrix is taken into the slot bone's space and
                // decomposed into the attachment's offset, the shear is dropped.
                var boneW = attachment.Slot.Bone.WorldTransform;
                var local2 = boneW.WorldToLocal(target.X, target.Y);
                boneW.Decompose(out var ba, out var bb, out var bc, out var bd, out _, out _);
                // Same inverse as for bones, but here kc and kd carry the minus signs, so c and d
                // come out equal to rc and rd above.
                var bk = 1f / (ba * bd - bb * bc);
                var ka = bk * bd;
                var kb = bk * bb;
                var kc = -bk * bc;
                var kd = -bk * ba;
                var a = ka * target.A - kb * target.C;
                var g = ka * target.B - kb * target.D;
                var c = kc * target.A - kd * target.C;
                var d = kc * target.B - kd * target.D;
                // Passing zero shear X makes the rotation the plain angle of the first column.
                Decompose(a, g, c, d, 0f, out var r2, out var x, out var y, out _);
                attachment.EditTranslationX(local2.X, UserTransformMode.LocalSpace);
                attachment.EditTranslationY(local2.Y, UserTransformMode.LocalSpace);
                // Snapped near the current local rotation so it does not wrap by 360.
                attachment.EditRotation(Nearest(r2, attachment.GetRotation(UserTransformMode.LocalSpace)), true);
                attachment.EditScaleX(x);
                attachment.EditScaleY(y);
                break;
        }
    }
}
