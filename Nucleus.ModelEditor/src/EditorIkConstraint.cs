/*
 * Solves, draws and builds the properties panel for an IK constraint that turns one or two bones
 * so the end of the chain reaches a target bone. Each tunable value exists twice: a saved
 * setup-pose property and a JSON-ignored Current field holding the animated pose. ResetToSetupPose
 * copies the first into the second, and Solve reads whichever set matches the animating flag. The
 * panel's controls write through Edit, so a change goes to the setup pose or to the pose depending
 * on animation mode. One-bone chains use compress, stretch and uniform; two-bone chains use bend
 * direction, stretch and softness.
 */
using Newtonsoft.Json;
using Nucleus.Common;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor
{
    /// <summary>
    /// Constrains an ordered list of bones so the last reaches a target bone.
    /// </summary>
    public class EditorIkConstraint : EditorConstraint
    {
        /// <summary>
        /// Animated mix, read by Solve and the Mix control in animation mode; ResetToSetupPose
        /// overwrites it from Mix.
        /// </summary>
        [JsonIgnore]
        public float CurrentMix;

        [JsonIgnore]
        public float CurrentSoftness;

        [JsonIgnore]
        public bool CurrentCompress;

        [JsonIgnore]
        public bool CurrentStretch;

        /// <summary>
        /// Starts at 1 like BendDirection; the panel only ever writes 1 or -1 here.
        /// </summary>
        [JsonIgnore]
        public int CurrentBendDirection = 1;

        public override string EditorIcon => "models/ikconstraint.png";
        protected override KeyframeProperty TreeKey => KeyframeProperty.Ik_Constraint;
        public override Common.Types.Color DisplayColor => IkConstraintTimeline.TIMELINE_COLOR_IK;

        /// <summary>
        /// Also needs an active target, on top of the base checks for at least one bone and skin
        /// membership when required.
        /// </summary>
        public override bool IsActiveIn(EditorSkin skin) => Target?.IsActive == true && base.IsActiveIn(skin);

        internal override void Solve(bool animating)
        {
            // Only the per-field values switch with animating; the goal position always comes from
            // the target's current world transform.
            float mix = animating ? CurrentMix : Mix;
            Models.Transformation target = Target.WorldTransform;

            // Chains with zero bones or more than two bones match no case and are left unsolved.
            switch (Bones.Count)
            {
                case 1:
                    // The result is discarded; the read is for its effect of making the bone's
                    // world transform valid before ConstraintMath works on it.
                    _ = Bones[0].WorldTransform;

                    ConstraintMath.IkApply(
                        Bones[0], target.X, target.Y,
                        animating ? CurrentCompress : Compress,
                        animating ? CurrentStretch : Stretch,
                        Uniform, mix);
                    break;

                // The two-bone case passes both bones, the bend sign and the softness; compress
                // and uniform play no part here.
                case 2:
                    _ = Bones[1].WorldTransform;

                    ConstraintMath.IkApply(
                        Bones[0], Bones[1], target.X, target.Y,
                        animating ? CurrentBendDirection : BendDirection,
                        animating ? CurrentStretch : Stretch,
                        animating ? CurrentSoftness : Softness,
                        mix);
                    break;
            }
        }

        public override void RenderViewport()
        {
            if (Target == null || Bones.Count == 0)
                return;

            // Selecting the target also highlights the drawing, on top of the base rule for the
            // constraint and its bones.
            bool highlight = Highlighted || Target.Selected;

            Common.Types.Color c = DisplayColor;
            c.A = (byte)(highlight ? 230 : 90);

            // Last bone of the chain; for a one-bone chain it is Bones[0], so the solid line below
            // has zero length.
            EditorBone leaf = Bones[^1];
            // Point Length units along the leaf's local x axis: a leaf of length 50 gives local
            // (50, 0), mapped to world space.
            Vector2F tip = leaf.WorldTransform.LocalToWorld(leaf.Length, 0);
            Vector2F goal = Target.WorldTransform.Translation;

            ViewportDraw.Line(Bones[0].WorldTransform.Translation, leaf.WorldTransform.Translation,
                highlight ? 2 : 1, c);
            // Dashed line, 6 on and 4 off, from the chain's tip to the target's origin, showing
            // the remaining reach.
            ViewportDraw.Dashed(tip, goal, highlight ? 2 : 1, c, 6, 4);
            ViewportDraw.Ring(goal, highlight ? 9 : 7, c);
            ViewportDraw.Ring(goal, highlight ? 4 : 3, c);
        }

        protected override void BuildProperties(Panel props)
        {
            // ── Properties ──

            var targetRow = PropertiesPanel.NewRow(props, "Target", "models/bone.png");

            // Candidates exclude the constrained bones and their descendants, so the target cannot
            // sit inside its own chain.
            ConstraintProps.BoneCombo(targetRow, Target, TargetCandidates(),
                v => SetValue("target", v, () => Target, x => Target = x));

            ConstraintProps.SetupOnly(targetRow);

            if (Bones.Count > 0)
                ConstraintProps.BoneButton(PropertiesPanel.NewRow(props, "Parent", "models/bone.png"), Bones[0]);

            if (Bones.Count > 1)
                ConstraintProps.BoneButton(PropertiesPanel.NewRow(props, "Child", "models/bone.png"), Bones[1]);

            // Shows the animated mix in animation mode and the saved one otherwise; edits go
            // through Edit keyed as Ik_Constraint.
            ConstraintProps.Percent(PropertiesPanel.NewRow(props, "Mix", "models/ikconstraint.png"), () => animating ? CurrentMix : Mix,
                v => Edit("mix", v, () => Mix, x => Mix = x, x => CurrentMix = x, KeyframeProperty.Ik_Constraint));

            if (Bones.Count > 1)
            {
                // Softness gets a lower bound of 0 and no upper bound; Follow gets a getter for
                // the animated or saved value, by mode.
                var soft = ConstraintProps.Slider(PropertiesPanel.NewRow(props, "Softness", "models/ikconstraint.png"), Softness, 2);
                soft.MinimumValue = 0;
                ConstraintProps.Follow(soft, () => animating ? CurrentSoftness : Softness);
                soft.OnValueChanged += (_, _, v) => Edit("softness", (float)v, () => Softness, x => Softness = x, x => CurrentSoftness = x, KeyframeProperty.Ik_Constraint);
            }

            // ── Options ──

            if (Bones.Count > 1)
            {
                var bendRow = PropertiesPanel.NewRow(props, "Options", "models/info.png");

                var bend = PropertiesPanel.AddLabeledCheckbox(bendRow, "Positive", BendDirection > 0);

                // The checkbox maps bend direction to a sign: checked writes 1, unchecked writes
                // -1, and any positive stored value reads as checked.
                ConstraintProps.FollowCheck(bend, () => (animating ? CurrentBendDirection : BendDirection) > 0,
                    c => Edit("bend direction", c ? 1 : -1, () => BendDirection, x => BendDirection = x, x => CurrentBendDirection = x, KeyframeProperty.Ik_Constraint));

                var stretch = PropertiesPanel.AddLabeledCheckbox(bendRow, "Stretch", Stretch);

                ConstraintProps.FollowCheck(stretch, () => animating ? CurrentStretch : Stretch,
                    c => Edit("stretch", c, () => Stretch, x => Stretch = x, x => CurrentStretch = x, KeyframeProperty.Ik_Constraint));
            }
            else
            {
                var rows = PropertiesPanel.NewRow(props, "Options", "models/info.png");

                var compress = PropertiesPanel.AddLabeledCheckbox(rows, "Compress", Compress);

                ConstraintProps.FollowCheck(compress, () => animating ? CurrentCompress : Compress,
                    c => Edit("compress", c, () => Compress, x => Compress = x, x => CurrentCompress = x, KeyframeProperty.Ik_Constraint));

                var stretch = PropertiesPanel.AddLabeledCheckbox(rows, "Stretch", Stretch);

                ConstraintProps.FollowCheck(stretch, () => animating ? CurrentStretch : Stretch,
                    c => Edit("stretch", c, () => Stretch, x => Stretch = x, x => CurrentStretch = x, KeyframeProperty.Ik_Constraint));

                var uni = PropertiesPanel.AddLabeledCheckbox(rows, "Uniform", Uniform);

                // Uniform has no Current counterpart, so it goes through SetValue only and is
                // locked to setup mode.
                uni.OnCheckedChanged += s =>
                    SetValue("uniform", s.Checked, () => Uniform, x => Uniform = x);

                ConstraintProps.SetupOnly(uni);
            }
        }

        public override string SingleName => "IK constraint";
        public override string PluralName => "IK constraints";

        /// <summary>
        /// The bone the chain reaches for.
        /// </summary>
        public EditorBone Target { get; set; }

        // ── Saved data ──

        public int BendDirection { get; set; } = 1;
        public float Mix { get; set; } = 1;
        public bool Compress { get; set; }
        public bool Stretch { get; set; }
        public bool Uniform { get; set; }

        /// <summary>
        /// 2-bone constraints only.
        /// </summary>
        public float Softness { get; set; }

        /// <summary>
        /// Uniform and Target are not copied, since neither has an animated counterpart.
        /// </summary>
        public override void ResetToSetupPose()
        {
            CurrentMix = Mix;
            CurrentSoftness = Softness;
            CurrentBendDirection = BendDirection;
            CurrentCompress = Compress;
            CurrentStretch = Stretch;
        }
    }
}
