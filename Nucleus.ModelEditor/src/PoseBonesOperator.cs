/*
 * Implements a bone posing tool for the editor panel. A click on empty space starts a box
 * selection, a click near a bone's origin starts a translation, and a click elsewhere on a bone
 * starts a rotation. ToolClick sets the mode, grabbed bone, rotation chain, grab offset and box
 * corners. ToolDrag then reads them to move the bone or rotate the chain so the tip follows the
 * mouse. ToolRelease finishes any box selection and resets all the state. PaintOverlay draws a
 * hint for whichever action a click or drag would perform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Core;
using Nucleus.Models;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.ScreenDrivers;

namespace Nucleus.ModelEditor
{
    public class PoseBonesOperator : DefaultOperator
    {
        /// <summary>
        /// Screen-space pixel radius around a bone's origin that counts as a translate grab; it
        /// also sizes the overlay ring and crosshair.
        /// </summary>
        private const float ORIGIN_RADIUS = 10.0f;

        private enum Mode { None, Translate, Rotate, Box }

        private Mode mode = Mode.None;
        private EditorBone bone;
        /// <summary>
        /// Selected bones from the root down to the grabbed bone, which is rotated together during
        /// a drag.
        /// </summary>
        private readonly List<EditorBone> chain = new List<EditorBone>();
        private Vector2F grabOffset;
        private Vector2F boxStart;
        private Vector2F boxEnd;

        private static bool OverOrigin(EditorPanel editorPanel, EditorBone editorBone, Vector2F mouseScreen)
        {
            return (editorPanel.GridToScreen(editorBone.GetWorldPosition()) - mouseScreen).Length <= ORIGIN_RADIUS;
        }

        /// <summary>
        /// Angle in degrees of the transform's (A, C) components, measured with Atan2, so it lies
        /// in (-180, 180].
        /// </summary>
        private static float WorldAngle(EditorBone editorBone)
        {
            var transform = editorBone.WorldTransform;
            return NMath.ToDegrees(MathF.Atan2(transform.C, transform.A));
        }

        /// <summary>
        /// Maps any angle into [-180, 180) so a rotation takes the short way round; for example 190
        /// becomes (190 + 540) % 360 - 180 = -170, and -190 becomes 170.
        /// </summary>
        private static float Wrap(float degrees)
        {
            return ((degrees % 360.0f) + 540.0f) % 360.0f - 180.0f;
        }

        public override bool ToolClick(EditorPanel editorPanel, Vector2F mouseScreen, bool ctrl)
        {
            // Ctrl-clicks are left to other handlers.
            if (ctrl)
                return false;
            var editor = ModelEditor.Active;
            boxStart = boxEnd = mouseScreen;

            var editorType = editorPanel.HoveredObject;
            if (editorType == null)
            {
                // Nothing under the cursor starts a rubber-band selection with no grabbed bone.
                bone = null;
                mode = Mode.Box;
                return true;
            }

            // A hovered object that is not a bone is declined, and the mode is left as it was.
            if (!(editorType is EditorBone editorBone))
                return false;
            bone = editorBone;

            if (!editor.IsObjectSelected(bone))
                editor.SelectObject(bone, false);

            if (OverOrigin(editorPanel, bone, mouseScreen))
            {
                mode = Mode.Translate;
                // Keeps the distance between the cursor and the origin so the bone does not jump
                // onto the cursor when the drag begins.
                grabOffset = bone.GetWorldPosition() - editorPanel.ScreenToGrid(mouseScreen);
            }
            else
            {
                mode = Mode.Rotate;
                chain.Clear();
                // Walks from the grabbed bone up to the root, inserting at the front so the chain
                // stays ordered root first. Unselected ancestors are skipped and stay fixed.
                for (var current = bone; current != null; current = current.Parent)
                {
                    if (editor.IsObjectSelected(current))
                        chain.Insert(0, current);
                }
            }
            return true;
        }

        public override void ToolDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow)
        {
            var file = ModelEditor.Active.File;
            var target = editorPanel.ScreenToGrid(mouseScreenNow);

            switch (mode)
            {
                case Mode.Box:
                    boxEnd = mouseScreenNow;
                    break;
                case Mode.Translate:
                    if (bone != null)
                        file.MoveItemWorldspace(bone, target + grabOffset);
                    break;
                case Mode.Rotate:
                    if (bone != null)
                    {
                        if (chain.Count <= 1)
                        {
                            // With only one bone in the chain, that bone is rotated directly to
                            // point at the cursor.
                            Aim(file, bone, target);
                        }
                        else
                        {
                            // Cyclic coordinate descent. Each pass goes from the grabbed bone
                            // toward the root, turning each bone about its own origin so the line
                            // from that origin to the grabbed bone's tip points at the target. Ten
                            // passes let the joints settle together.
                            const int passes = 10;
                            for (var pass = 0; pass < passes; pass++)
                            {
                                for (var i = chain.Count - 1; i >= 0; i--)
                                {
                                    var current = chain[i];
                                    var pivot = current.GetWorldPosition();
                                    var errorVector = bone.WorldTransform.LocalToWorld(bone.Length, 0.0f) - pivot;
                                    var toTarget = target - pivot;
                                    // When the tip or the target sits on the pivot, the direction
                                    // is undefined, so the bone is skipped.
                                    if (errorVector.Length < 0.001f || toTarget.Length < 0.001f)
                                        continue;
                                    var delta = Wrap(NMath.ToDegrees(MathF.Atan2(toTarget.Y, toTarget.X))
                                                   - NMath.ToDegrees(MathF.Atan2(errorVector.Y, errorVector.X)));
                                    // Very small corrections are skipped to avoid needless rotate
                                    // calls.
                                    if (MathF.Abs(delta) > 0.0001f)
                                        file.RotateItem(current, delta);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        private static void Aim(EditorFile file, EditorBone editorBone, Vector2F target)
        {
            var direction = target - editorBone.GetWorldPosition();
            if (direction.Length < 0.001f)
                return;
            // Example: with a world angle of 170 and a target direction of about -174.3, the raw
            // difference is -344.3. Wrap turns it into 15.7, a short counterclockwise turn.
            var delta = Wrap(NMath.ToDegrees(MathF.Atan2(direction.Y, direction.X)) - WorldAngle(editorBone));
            if (MathF.Abs(delta) > 0.0001f)
                file.RotateItem(editorBone, delta);
        }

        public override void ToolRelease(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenEnd, bool dragged)
        {
            var editor = ModelEditor.Active;
            if (mode == Mode.Box)
            {
                // A click on empty space without dragging clears the selection.
                if (!dragged)
                {
                    editor.UnselectAllObjects();
                }
                else
                {
                    // The bones in the box replace the current selection instead of adding to it.
                    var selected = editorPanel.ItemsInBox(boxStart, boxEnd).OfType<EditorBone>().ToArray();
                    editor.UnselectAllObjects();
                    if (selected.Length > 0)
                        editor.SelectObjects(selected);
                }
            }
            mode = Mode.None;
            bone = null;
            chain.Clear();
        }

        /// <summary>
        /// The rectangle is shown only after the cursor has moved more than 3 pixels, so a plain
        /// click draws nothing.
        /// </summary>
        public override RectangleF? SelectionBox =>
            (mode == Mode.Box && (boxEnd - boxStart).Length > 3.0f)
                ? EditorPanel.ScreenBox(boxStart, boxEnd)
                : null;

        public override void PaintOverlay(EditorPanel editorPanel, float width, float height)
        {
            if (!editorPanel.IsHovered() || mode == Mode.Box)
                return;
            var mouse = editorPanel.GetMousePos();
            // When idle, the overlay previews the hovered bone; during a drag, it follows the
            // grabbed bone.
            var target = mode == Mode.None
                ? editorPanel.HoveredObject as EditorBone
                : bone;
            if (target == null)
                return;
            var translating = mode == Mode.Translate
                              || (mode == Mode.None && OverOrigin(editorPanel, target, mouse));

            Graphics2D.SetDrawColor(255, 255, 255, 220);
            if (translating)
            {
                Graphics2D.DrawRing(editorPanel.GridToScreen(target.GetWorldPosition()),
                    ORIGIN_RADIUS - 1.5f, ORIGIN_RADIUS, 0.0f, 360.0f, 32);
                return;
            }

            // Rotation is previewed as a ring and crosshair at the bone's tip, the point that is
            // aimed at the cursor.
            var tip = editorPanel.GridToScreen(target.WorldTransform.LocalToWorld(target.Length, 0.0f));
            Graphics2D.DrawRing(tip, 6.0f, 7.5f, 0.0f, 360.0f, 24);
            Graphics2D.DrawLine(tip.X - ORIGIN_RADIUS, tip.Y, tip.X + ORIGIN_RADIUS, tip.Y, 1.5f);
            Graphics2D.DrawLine(tip.X, tip.Y - ORIGIN_RADIUS, tip.X, tip.Y + ORIGIN_RADIUS, 1.5f);
        }
    }

}
