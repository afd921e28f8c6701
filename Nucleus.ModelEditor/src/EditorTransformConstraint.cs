/*
 * Solves, draws and edits a transform constraint that pulls each of its bones toward one target
 * bone's rotation, position, scale and shear, each channel weighted by its own mix. The four mixes
 * exist as saved setup values and as JSON-ignored Current fields. ResetToSetupPose copies saved
 * into current, Solve picks one set by the animating flag, and the panel writes mixes through
 * Edit, so in animation mode only the pose changes. The six offsets, the target and the Local and
 * Relative flags are setup-only and written through SetValue. MatchOffsets, run from the Match
 * operator button, fills the offsets from the present placement of the target and the first bone.
 */
using Newtonsoft.Json;
using System;
using Nucleus.Common;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor
{
    /// <summary>
    /// Copies its target bone's transform onto each of its bones by a mix, in any combination
    /// of rotation, position, scale and shear — the editor-side wrapper around
    /// <see cref="TransformConstraintData"/>.
    /// </summary>
    public class EditorTransformConstraint : EditorConstraint
    {
        /// <summary>
        /// Reusable data handed to the shared constraint mechanics, refilled from the saved
        /// fields on every solve.
        /// </summary>
        [JsonIgnore]
        private TransformConstraintData solveData;

        // ── Animation state ──

        [JsonIgnore]
        public float CurrentRotateMix;
        [JsonIgnore]
        public float CurrentTranslateMix;
        [JsonIgnore]
        public float CurrentScaleMix;
        [JsonIgnore]
        public float CurrentShearMix;

        public override string EditorIcon => "models/transformconstraint.png";
        protected override KeyframeProperty TreeKey => KeyframeProperty.Transform_Constraint;
        public override Common.Types.Color DisplayColor => TransformConstraintTimeline.TIMELINE_COLOR_TRANSFORM;

        /// <summary>
        /// Also needs an active target, on top of the base checks for at least one bone and skin
        /// membership when required.
        /// </summary>
        public override bool IsActiveIn(EditorSkin skin) => Target?.IsActive == true && base.IsActiveIn(skin);

        internal override void Solve(bool animating)
        {
            // Allocated on the first solve and reused after that; every offset and flag is
            // rewritten below, so no value from an earlier solve survives.
            TransformConstraintData data = solveData ??= new TransformConstraintData();

            data.Local = Local;
            data.Relative = Relative;
            data.OffsetRotation = OffsetRotation;
            data.OffsetX = OffsetX;
            data.OffsetY = OffsetY;
            data.OffsetScaleX = OffsetScaleX;
            data.OffsetScaleY = OffsetScaleY;
            data.OffsetShearY = OffsetShearY;

            // Every world transform the constraint reads must be valid: the target first,
            // then each constrained bone (one constraint may drive several).
            _ = Target.WorldTransform;

            foreach (EditorBone bone in Bones)
                _ = bone.WorldTransform;

            // Offsets and flags are always the saved ones; only the four mixes come from the pose
            // when animating.
            if (animating)
                ConstraintMath.TransformApply(Target, Bones, data, CurrentRotateMix, CurrentTranslateMix, CurrentScaleMix, CurrentShearMix);
            else
                ConstraintMath.TransformApply(Target, Bones, data, RotateMix, TranslateMix, ScaleMix, ShearMix);
        }

        public override void RenderViewport()
        {
            if (Target == null)
                return;

            bool highlight = Highlighted || Target.Selected;

            Common.Types.Color c = DisplayColor;
            // Alpha is 230 when highlighted and 80 otherwise.
            c.A = (byte)(highlight ? 230 : 80);

            Vector2F origin = Target.WorldTransform.Translation;

            // One dashed line runs from the target's origin to each constrained bone's origin, and
            // a diamond marks the target.
            foreach (EditorBone bone in Bones)
                ViewportDraw.Dashed(origin, bone.WorldTransform.Translation, highlight ? 2 : 1, c, 6, 4);

            ViewportDraw.Diamond(origin, highlight ? 7 : 5, c);
        }

        /// <summary>
        /// Reads the current relationship between the target and the first bone into the six
        /// offsets. In local mode the offsets come from the bones' reset applied values; in
        /// world mode they are derived from the bones' world transforms.
        /// </summary>
        public void MatchOffsets()
        {
            // There is nothing to measure without a target and at least one bone; bones after the
            // first are ignored.
            if (Target == null || Bones.Count == 0)
                return;

            EditorBone bone = Bones[0];
            float rotate, x, y, scaleX, scaleY, shearY;

            if (Local)
            {
                // Reset both bones' applied values before reading them.
                Target.ResetApplied();
                // Both bones are reset first, so the differences below come from freshly reset
                // applied values rather than leftover pose values.
                bone.ResetApplied();

                BoneApplied from = Target.Applied;
                BoneApplied to = bone.Applied;

                // Plain component differences: a target rotation of 30 and a bone rotation of 75
                // give a rotate offset of 45.
                rotate = to.Rotation - from.Rotation;
                x = to.X - from.X;
                y = to.Y - from.Y;
                scaleX = to.ScaleX - from.ScaleX;
                scaleY = to.ScaleY - from.ScaleY;
                shearY = to.ShearY - from.ShearY;
            }
            else
            {
                // World-space offsets from the affine parts: rotation from the x-axes' angles,
                // scale from the axis lengths, shear from the change in the angle between each
                // basis's own axes.
                Models.Transformation from = Target.WorldTransform;
                Models.Transformation to = bone.WorldTransform;

                // The position offset is the bone's world origin expressed in the target's local
                // space.
                Vector2F local = from.WorldToLocal(to.X, to.Y);

                x = local.X;
                y = local.Y;
                // Each atan2 gives the angle of a basis's x axis, so the difference can span
                // (-360, 360): 170 minus -170 gives 340, which Wrap180 turns into -20.
                rotate = NMath.ToDegrees(MathF.Atan2(to.C, to.A) - MathF.Atan2(from.C, from.A));
                // Difference of the x-axis lengths taken from columns A and C; scaleY does the
                // same with the y-axis columns B and D.
                scaleX = MathF.Sqrt(to.A * to.A + to.C * to.C) - MathF.Sqrt(from.A * from.A + from.C * from.C);
                scaleY = MathF.Sqrt(to.B * to.B + to.D * to.D) - MathF.Sqrt(from.B * from.B + from.D * from.D);
                // Angle from the x axis to the y axis, the target's subtracted from the bone's;
                // two orthogonal bases both give 90, so the shear offset is 0.
                shearY = NMath.ToDegrees((MathF.Atan2(to.D, to.B) - MathF.Atan2(to.C, to.A)) - (MathF.Atan2(from.D, from.B) - MathF.Atan2(from.C, from.A)));
            }

            // Wrap the angular offsets into [-180, 180].
            rotate = Wrap180(rotate);
            shearY = Wrap180(shearY);

            // Six separate SetValue calls, each recorded as its own property change and each
            // queueing an animation update.
            SetValue("rotate offset", rotate, () => OffsetRotation, v => OffsetRotation = v);
            SetValue("x offset", x, () => OffsetX, v => OffsetX = v);
            SetValue("y offset", y, () => OffsetY, v => OffsetY = v);
            SetValue("scale x offset", scaleX, () => OffsetScaleX, v => OffsetScaleX = v);
            SetValue("scale y offset", scaleY, () => OffsetScaleY, v => OffsetScaleY = v);
            SetValue("shear y offset", shearY, () => OffsetShearY, v => OffsetShearY = v);
        }

        /// <summary>
        /// Wraps <paramref name="degrees"/> into [-180, 180] so a signed angle stored as a
        /// setup-pose offset stays inside the canonical range.
        /// </summary>
        private static float Wrap180(float degrees)
        {
            // The C# remainder keeps the dividend's sign, so the value lies in (-360, 360) before
            // the single correction below.
            degrees %= 360;
            // Examples: 190 becomes -170 and -200 becomes 160; exactly 180 and -180 are left as
            // they are.
            if (degrees > 180)
                degrees -= 360;
            else if (degrees < -180)
                degrees += 360;
            return degrees;
        }

        public override void BuildOperators(Panel buttons, PreUIDeterminations determinations)
        {
            PropertiesPanel.ButtonIcon(buttons, "Match", "models/transformconstraint.png", (_, _) =>
            {
                // Matching writes setup values, so the button does nothing in animation mode.
                if (ModelEditor.Active.AnimationMode)
                    return;

                MatchOffsets();
                // Re-selects this constraint once the offsets have changed.
                ModelEditor.Active.SelectObject(this, false);
            });
        }

        protected override void BuildProperties(Panel props)
        {
            // ── Properties ──

            var targetRow = PropertiesPanel.NewRow(props, "Target", "models/bone.png");

            ConstraintProps.BoneCombo(targetRow, Target, TargetCandidates(),
                v => SetValue("target", v, () => Target, x => Target = x));

            ConstraintProps.SetupOnly(targetRow);
            // Any number of bones is listed here, matching Solve's use of the whole list.
            ConstraintProps.BoneList(PropertiesPanel.NewRow(props, "Bones", "models/bone.png"), Bones);

            var flagsRow = PropertiesPanel.NewRow(props, "Mode", "models/bonetransform.png");

            var local = PropertiesPanel.AddLabeledCheckbox(flagsRow, "Local", Local);

            // Local and Relative are handed to TransformConstraintData on each solve and are
            // setup-only, so they bypass Edit.
            local.OnCheckedChanged += s =>
                SetValue("local", s.Checked, () => Local, x => Local = x);

            var relative = PropertiesPanel.AddLabeledCheckbox(flagsRow, "Relative", Relative);

            relative.OnCheckedChanged += s =>
                SetValue("relative", s.Checked, () => Relative, x => Relative = x);

            ConstraintProps.SetupOnly(flagsRow);

            // ── Rotate ──

            var rotRow = PropertiesPanel.NewRow(props, "Rotate", "models/rotate.png");

            // The offset is a setup-only value written through SetValue; only the mix beside it in
            // each row can be animated.
            ConstraintProps.SetupOnly(ConstraintProps.Offset(rotRow, "", "°", () => OffsetRotation,
                v => SetValue("rotate offset", v, () => OffsetRotation, x => OffsetRotation = x)));

            // Shows the animated mix in animation mode and the saved one otherwise; edits go
            // through Edit keyed as Transform_Constraint.
            ConstraintProps.Percent(rotRow, () => animating ? CurrentRotateMix : RotateMix,
                v => Edit("rotate mix", v, () => RotateMix, x => RotateMix = x, x => CurrentRotateMix = x, KeyframeProperty.Transform_Constraint));

            // ── Translate ──

            var posRow = PropertiesPanel.NewRow(props, "Translate", "models/translate.png");

            ConstraintProps.SetupOnly(ConstraintProps.Offset(posRow, "X ", "", () => OffsetX,
                v => SetValue("x offset", v, () => OffsetX, x => OffsetX = x)));

            ConstraintProps.SetupOnly(ConstraintProps.Offset(posRow, "Y ", "", () => OffsetY,
                v => SetValue("y offset", v, () => OffsetY, x => OffsetY = x)));

            ConstraintProps.Percent(posRow, () => animating ? CurrentTranslateMix : TranslateMix,
                v => Edit("translate mix", v, () => TranslateMix, x => TranslateMix = x, x => CurrentTranslateMix = x, KeyframeProperty.Transform_Constraint));

            // ── Scale ──

            var scaleRow = PropertiesPanel.NewRow(props, "Scale", "models/scale.png");

            ConstraintProps.SetupOnly(ConstraintProps.Offset(scaleRow, "X ", "", () => OffsetScaleX,
                v => SetValue("scale x offset", v, () => OffsetScaleX, x => OffsetScaleX = x)));

            ConstraintProps.SetupOnly(ConstraintProps.Offset(scaleRow, "Y ", "", () => OffsetScaleY,
                v => SetValue("scale y offset", v, () => OffsetScaleY, x => OffsetScaleY = x)));

            ConstraintProps.Percent(scaleRow, () => animating ? CurrentScaleMix : ScaleMix,
                v => Edit("scale mix", v, () => ScaleMix, x => ScaleMix = x, x => CurrentScaleMix = x, KeyframeProperty.Transform_Constraint));

            // ── Shear ──

            var shearRow = PropertiesPanel.NewRow(props, "Shear", "models/shear.png");

            ConstraintProps.SetupOnly(ConstraintProps.Offset(shearRow, "Y ", "°", () => OffsetShearY,
                v => SetValue("shear y offset", v, () => OffsetShearY, x => OffsetShearY = x)));

            ConstraintProps.Percent(shearRow, () => animating ? CurrentShearMix : ShearMix,
                v => Edit("shear mix", v, () => ShearMix, x => ShearMix = x, x => CurrentShearMix = x, KeyframeProperty.Transform_Constraint));
        }

        public override string SingleName => "transform constraint";
        public override string PluralName => "transform constraints";

        /// <summary>
        /// The bone whose transform is copied.
        /// </summary>
        public EditorBone Target { get; set; }

        // ── Saved data ──

        public float RotateMix { get; set; } = 1;
        /// <summary>
        /// Like RotateMix, the other mixes default to 1, so a new constraint applies every channel
        /// at full weight.
        /// </summary>
        public float TranslateMix { get; set; } = 1;
        public float ScaleMix { get; set; } = 1;
        public float ShearMix { get; set; } = 1;

        public bool Local { get; set; }
        public bool Relative { get; set; }

        /// <summary>
        /// Offsets default to 0; MatchOffsets or the offset fields fill them, with rotation and
        /// shear in degrees.
        /// </summary>
        public float OffsetRotation { get; set; }
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        public float OffsetScaleX { get; set; }
        public float OffsetScaleY { get; set; }
        public float OffsetShearY { get; set; }

        /// <summary>
        /// Only the mixes have animated counterparts; offsets, flags and the target stay as saved.
        /// </summary>
        public override void ResetToSetupPose()
        {
            CurrentRotateMix = RotateMix;
            CurrentTranslateMix = TranslateMix;
            CurrentScaleMix = ScaleMix;
            CurrentShearMix = ShearMix;
        }
    }
}
