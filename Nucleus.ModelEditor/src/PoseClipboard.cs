using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Models;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>
/// A clipboard of bone poses: the local transform of each selected bone, which can then be pasted onto
/// other selected bones.
/// </summary>
public static class PoseClipboard
{
    private static List<Entry> entries;
    private static IEnumerable<EditorBone> selectedBones => ModelEditor.Active.SelectedObjects.OfType<EditorBone>();

    /// <summary>
    /// One pose as captured on the clipboard: the bone's local transform, plus the world position and
    /// rotation of the bone's scale axis at the moment it was copied.
    /// </summary>
    public readonly record struct Entry
    (
        EditorBone Bone,
        float X,
        float Y,
        float Rotation,
        float ScaleX,
        float ScaleY,
        float ShearX,
        float ShearY,
        Vector2F WorldPosition,
        float WorldAngle
    );

    /// <summary>
    /// The clipboard contents, in the order the bones were selected.
    /// </summary>
    public static IReadOnlyList<Entry> Entries => entries;

    /// <summary>
    /// True if the clipboard has a pose on it.
    /// </summary>
    public static bool HasPose => entries is { Count: > 0 };

    private static float WorldAngle(Transformation world)
    {
        // This is the world direction of the bone's local X axis, so it includes every ancestor's
        // rotation, scale and shear.
        Vector2F axis = world.LocalToWorld(1, 0) - world.LocalToWorld(0, 0);
        // Atan2 returns -180 to 180 degrees; a vector of (0, 1) gives 90.
        return MathF.Atan2(axis.Y, axis.X) * 180f / MathF.PI;
    }

    /// <summary>
    /// Copies the local pose of every selected bone onto the clipboard.
    /// </summary>
    public static bool Copy()
    {
        List<EditorBone> bones = selectedBones.ToList();
        if (bones.Count == 0) return false;

        List<Entry> copy = new(bones.Count);
        foreach (EditorBone bone in bones)
            copy.Add(new(bone, bone.GetTranslationX(UserTransformMode.LocalSpace), bone.GetTranslationY(UserTransformMode.LocalSpace),
                         bone.GetRotation(UserTransformMode.LocalSpace), bone.GetScaleX(), bone.GetScaleY(), bone.GetShearX(), bone.GetShearY(),
                         bone.WorldTransform.Translation, WorldAngle(bone.WorldTransform)));
        // The clipboard is replaced only once every bone has been read, so an empty selection
        // leaves the old contents in place.
        entries = copy;
        return true;
    }

    private static int Depth(EditorBone bone)
    {
        int depth = 0;
        // A root bone has depth 0 and each ancestor adds 1.
        for (EditorBone parent = bone.Parent; parent is not null; parent = parent.Parent) depth++;
        return depth;
    }

    /// <summary>
    /// Applies the clipboard pose to the selected bones, in selection order.<br />
    /// When the transform mode is set to World Coordinates, or <paramref name="mirrored"/> is true, the
    /// position and rotation land in world space (mirrored across the vertical axis through the model's
    /// root when requested).
    /// </summary>
    public static bool Paste(bool mirrored = false)
    {
        // Nothing has been copied yet.
        if (entries == null) return false;
        List<EditorBone> bones = selectedBones.ToList();
        if (bones.Count == 0) return false;

        bool world = mirrored || ModelEditor.Active.Editor.TransformMode == EditorTransformMode.WorldCoordinates;
        // The mirror line runs through the root of the first selected bone's model. With root X =
        // 10, a bone at X = 14 pastes at X = 6.
        Vector2F mirror = mirrored ? bones[0].Model.Root.WorldTransform.Translation : default;

        // Extra selected bones or extra entries are ignored. Entry i always goes to the i-th
        // selected bone.
        int count = Math.Min(bones.Count, entries.Count);

        // A child's world transform depends on its parent's, so parents have to be written before
        // their children. Apply them shallowest first, in selection order within a level.
        int[] depths = new int[count];
        List<int> order = new(count);
        for (int i = 0; i < count; i++)
        {
            depths[i] = Depth(bones[i]);
            order.Add(i);
        }
        order.Sort((first, second) =>
        {
            int byDepth = depths[first].CompareTo(depths[second]);
            // Ties are broken by index so that bones at the same depth keep selection order, which
            // Sort alone does not guarantee.
            return byDepth != 0 ? byDepth : first.CompareTo(second);
        });

        List<(EditorBone Bone, Entry Pose)> paste = new(count);
        // The entry stays paired with its original selection index, so sorting changes when a bone
        // is written, never which pose it gets.
        foreach (int i in order) paste.Add((bones[i], entries[i]));

        foreach ((EditorBone bone, Entry pose) in paste)
        {
            // Track the bone for undo before any of the transforms change it.
            ModelEditor.Active.Actions.TrackTransform(bone);

            if (world)
            {
                Vector2F position = pose.WorldPosition;
                float angle = pose.WorldAngle;
                if (mirrored)
                {
                    // A mirrored pose sits at the opposite side of the model's origin, on the axis that
                    // runs straight up through it.
                    position = new(2 * mirror.X - position.X, position.Y);
                    // Reflecting across a vertical line negates the direction's X component, so an
                    // angle a becomes 180 - a. For example, 30 degrees becomes 150.
                    angle = 180f - angle;
                }

                // Local translation is relative to the parent bone's world transform.
                Transformation? parent = bone.Parent?.WorldTransform;
                // A root bone has no parent, so its world position is already its local
                // translation.
                Vector2F local = parent is { } p ? p.WorldToLocal(ref position) : position;

                bone.EditTranslationX(local.X, UserTransformMode.LocalSpace);
                bone.EditTranslationY(local.Y, UserTransformMode.LocalSpace);

                // Rotation is local, so point the bone's own scale axis wherever the world pose wants it.
                float rotation = angle;
                if (parent is { } q)
                {
                    float radians = angle * MathF.PI / 180f;
                    Vector2F ahead = position + new Vector2F(MathF.Cos(radians), MathF.Sin(radians));
                    // Map a point one unit ahead along the world angle into parent space, and take
                    // the local angle from the difference. This lets the rotation follow any
                    // parent rotation, scale or shear, where subtracting the parent's angle would
                    // not.
                    Vector2F along = q.WorldToLocal(ref ahead) - q.WorldToLocal(ref position);
                    rotation = MathF.Atan2(along.Y, along.X) * 180f / MathF.PI;
                }
                bone.EditRotation(rotation, true);
            }
            else
            {
                bone.EditTranslationX(pose.X, UserTransformMode.LocalSpace);
                bone.EditTranslationY(pose.Y, UserTransformMode.LocalSpace);
                bone.EditRotation(pose.Rotation, true);
            }

            // Scale and shear are always pasted from the local values, even in world or mirrored
            // mode.
            bone.EditScaleX(pose.ScaleX);
            bone.EditScaleY(pose.ScaleY);
            bone.EditShearX(pose.ShearX);
            bone.EditShearY(pose.ShearY);

            // Notify only after every component has been edited, so listeners see the finished
            // pose.
            ModelEditor.Active.File.NotifyTransformed(bone);
        }
        return true;
    }
}
