using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Nucleus.Common;
using Nucleus.Common.Types;
using Nucleus.Common.Input;
using Nucleus.Engine;
using Nucleus.Input;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor
{
    /// <summary>
    /// Editor-side state and properties UI shared by every bone constraint.
    /// </summary>
    public abstract class EditorConstraint : IEditorType, IModel4Nameable
    {
        public EditorModel Model { get; set; }

        public EditorModel GetModel() => Model;

        public string Name { get; set; } = "";
        public string GetName() => Name;

        /// <summary>
        /// Index within the solving order of all constraints.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// True if this constraint will not be applied when the model is not using a skin
        /// that references it.
        /// </summary>
        public bool SkinRequired { get; set; }

        public List<EditorBone> Bones { get; set; } = new List<EditorBone>();

        [JsonIgnore]
        public bool Hovered { get; set; }
        [JsonIgnore]
        public bool Selected { get; set; }
        [JsonIgnore]
        public bool Hidden { get; set; }

        [JsonIgnore]
        public abstract string EditorIcon { get; }
        [JsonIgnore]
        public abstract Common.Types.Color DisplayColor { get; }
        internal abstract void Solve(bool animating);
        protected abstract void BuildProperties(Nucleus.UI.Panel props);
        [JsonIgnore]
        public abstract string SingleName { get; }
        [JsonIgnore]
        public abstract string PluralName { get; }
        public abstract void ResetToSetupPose();

        public bool CanHide() => true;
        public bool CanDelete() => true;
        public bool CanRename() => true;
        public IEditorType DeferTransformationsTo() => null;

        public bool IsNameTaken(string name) =>
            Model.GetAllConstraints().Any(c => c != this && c.Name == name);

        [JsonIgnore]
        protected virtual KeyframeProperty TreeKey => KeyframeProperty.None;

        public bool CanKeyframe() => TreeKey != KeyframeProperty.None;

        public bool GetKeyframeParameters(out IEditorType target, out KeyframeProperty property, out int arrayIndex)
        {
            target = this;
            property = TreeKey;
            arrayIndex = -1;
            return CanKeyframe();
        }

        public EditorResult Rename(string newName) => ModelEditor.Active.File.RenameConstraint(this, newName);

        public EditorResult Remove() => ModelEditor.Active.File.RemoveConstraint(this);

        public virtual bool IsActiveIn(EditorSkin skin) =>
            Bones.Count > 0 && (!SkinRequired || skin?.Constraints.Contains(this) == true);

        public virtual void RenderViewport() { }

        /// <summary>
        /// Whether this constraint, or one of the bones it constrains, is selected or hovered.
        /// </summary>
        protected bool Highlighted
        {
            get
            {
                if (Selected || Hovered)
                    return true;

                foreach (EditorBone bone in Bones)
                    if (bone.Selected)
                        return true;

                return false;
            }
        }

        // ── UI ──

        public void BuildTopOperators(Nucleus.UI.Panel props, PreUIDeterminations determinations)
        {
            PropertiesPanel.DeleteOperator(this, props, determinations);
            PropertiesPanel.RenameOperator(this, props, determinations);
        }

        /// <summary>
        /// Adds type-specific operator buttons to the fixed row at the bottom of the model panel.
        /// </summary>
        public virtual void BuildOperators(Nucleus.UI.Panel buttons, PreUIDeterminations determinations) { }

        public void BuildProperties(Nucleus.UI.Panel props, PreUIDeterminations determinations)
        {
            EditorFile file = ModelEditor.Active.File;

            var orderRow = PropertiesPanel.NewRow(props, "Order", "models/draworder.png");
            var order = ConstraintProps.Slider(orderRow, Order, 0);
            order.MinimumValue = 0;
            order.MaximumValue = Math.Max(0, Model.GetAllConstraints().Count() - 1);
            order.OnValueChanged += (_, _, v) => file.SetConstraintOrder(this, (int)Math.Round(v));
            ConstraintProps.SetupOnly(orderRow);

            var skinRow = PropertiesPanel.NewRow(props, "Skin", "models/skin.png");
            PropertiesPanel.AddLabeledCheckbox(skinRow, "Skin required", SkinRequired).OnCheckedChanged += s =>
                file.SetProperty(this, "skin required", s.Checked,
                    () => SkinRequired, v => SkinRequired = v);
            ConstraintProps.SetupOnly(skinRow);

            BuildProperties(props);
        }

        /// <summary>
        /// Every bone in the model except the constrained bones and the bones beneath them.
        /// </summary>
        protected List<EditorBone> TargetCandidates()
        {
            List<EditorBone> found = new List<EditorBone>();

            foreach (EditorBone bone in Model.GetAllBones())
            {
                bool underSelected = false;

                for (EditorBone up = bone; up != null && !underSelected; up = up.Parent)
                    if (Bones.Contains(up))
                        underSelected = true;

                if (!underSelected)
                    found.Add(bone);
            }

            return found;
        }

        /// <summary>
        /// Records a setup pose value change through the file, queueing an animation update
        /// whenever the value is applied.
        /// </summary>
        protected void SetValue<T>(string property, T value, Func<T> get, Action<T> set)
        {
            ModelEditor.Active.File.SetProperty(this, property, value, get, newValue =>
            {
                set(newValue);
                ModelEditor.Active.QueueAnimationUpdate();
            });
        }

        protected static bool animating => ModelEditor.Active.AnimationMode;

        /// <summary>
        /// Routes an edit by animation mode: pose write in animation mode, setup pose write
        /// through <see cref="SetValue{T}"/> otherwise.
        /// </summary>
        protected void Edit<T>(string property, T value, Func<T> get, Action<T> set, Action<T> setPose, KeyframeProperty key)
        {
            if (!animating)
            {
                SetValue(property, value, get, set);
                return;
            }

            setPose(value);
            ModelEditor.Active.File.PoseEdited(this, key);
        }
    }
}
