/*
 * Defines a path constraint that moves and rotates a list of bones along the path attachment of a
 * target slot, and draws its markers and properties in the editor. Solve copies the mode settings
 * into a reused PathConstraintData, picks setup or pose values depending on animation mode, and
 * hands the work to ConstraintMath.PathApply with a reused scratch buffer. The first solved
 * position becomes a handle that RenderPositionHandle draws later, so Solve must run before it
 * each frame. Position and spacing are shown as percentages in percent modes and converted back on
 * edit.
 */
using Newtonsoft.Json;

using Nucleus.Common.Types;
using Nucleus.Models.Runtime;
using Nucleus.Rendering.UI;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

using Color = Nucleus.Common.Types.Color;

namespace Nucleus.ModelEditor;

public class EditorPathConstraint : EditorConstraint
{
	public override string EditorIcon => "models/pathconstraint.png";
	/// <summary>
	/// Uses the first bone's colour, falling back to the path timeline colour when no bones are
	/// listed.
	/// </summary>
	public override Color DisplayColor => Bones.Count > 0 ? Bones[0].Color : PathPositionTimeline.TIMELINE_COLOR_PATH;

	// Only active while the target slot's bone is active.
	public override bool IsActiveIn(EditorSkin? skin)
		=> Target != null && Target.Bone.IsActive && base.IsActiveIn(skin);

	public override string SingleName => "path constraint";
	public override string PluralName => "path constraints";

	public EditorSlot? Target { get; set; }
	public PositionMode PositionMode { get; set; } = PositionMode.Percent;
	public SpacingMode SpacingMode { get; set; }
	public RotateMode RotateMode { get; set; }
	public float OffsetRotation { get; set; } = 0;
	public float Position { get; set; } = 0;
	public float Spacing { get; set; } = 0;
	public float RotateMix { get; set; } = 1;
	public float TranslateMix { get; set; } = 1;

	// Pose values used while animating.
	[JsonIgnore] public float CurrentPosition, CurrentSpacing, CurrentRotateMix, CurrentTranslateMix;

	/// <summary>
	/// Created on first solve and reused afterwards; only the four mode fields are copied into it
	/// each time.
	/// </summary>
	[JsonIgnore]
	private PathConstraintData? solveData;
	[JsonIgnore]
	private bool hasHandle;
	/// <summary>
	/// Start of the solved path in the coordinates PathApply writes; valid only while hasHandle is
	/// true.
	/// </summary>
	[JsonIgnore]
	private Vector2F handle;

	public override void ResetToSetupPose()
	{
		CurrentPosition = Position;
		CurrentSpacing = Spacing;
		CurrentRotateMix = RotateMix;
		CurrentTranslateMix = TranslateMix;
	}

	/// <summary>
	/// Working buffers passed to every PathApply call; its Positions array supplies the handle
	/// after the solve.
	/// </summary>
	[JsonIgnore]
	private readonly PathScratch scratch = new();

	// Path solve shared with the runtime (ConstraintMath.PathApply).
	internal override void Solve(bool animating)
	{
		// Cleared first so a frame with no usable path draws no stale handle.
		hasHandle = false;
		// Leaves bones unchanged when the target slot shows no path attachment or the path shape
		// is invalid.
		if (Target.GetActiveAttachment() is not EditorPathAttachment path || !path.HasValidShape)
		{
			return;
		}

		PathConstraintData data = solveData ??= new PathConstraintData();
		data.PositionMode = PositionMode;
		data.SpacingMode = SpacingMode;
		data.RotateMode = RotateMode;
		data.OffsetRotation = OffsetRotation;

		// The values are discarded; these reads exist for what the WorldTransform getters do
		// before PathApply works on the bones.
		_ = Target.Bone.WorldTransform;
		foreach (EditorBone b in Bones)
		{
			_ = b.WorldTransform;
		}

		// While animating, pose values drive the solve; otherwise the setup values do.
		float rotateMix = animating ? CurrentRotateMix : RotateMix;
		float translateMix = animating ? CurrentTranslateMix : TranslateMix;

		ConstraintMath.PathApply(path, Target.Bone, Bones, data,
			animating ? CurrentPosition : Position, animating ? CurrentSpacing : Spacing,
			rotateMix, translateMix, scratch);

		// With both mixes at zero the constraint has no effect, so no handle is recorded.
		if (rotateMix > 0 || translateMix > 0)
		{
			// the first solved position is the handle drawn in the viewport
			if (scratch.Positions.Length >= 2)
			{
				// Positions is read as x then y, so at least two floats are needed.
				handle = new Vector2F(scratch.Positions[0], scratch.Positions[1]);
				hasHandle = true;
			}
		}
	}

	public override void RenderViewport()
	{
		if (Target == null)
		{
			return;
		}

		// Bone rings are shown while this constraint, its target slot or the slot's attachment
		// is highlighted or selected.
		bool shown = Highlighted || Target.Selected || Target.GetActiveAttachment()?.Selected == true;
		Color col = DisplayColor;
		// The alpha is lowered when not shown, but rings are only drawn in the shown case.
		col.A = (byte)(shown ? 230 : 90);
		if (shown)
		{
			foreach (EditorBone bone in Bones)
			{
				ViewportDraw.Ring(bone.WorldTransform.Translation, 6f, col);
			}
		}
	}

	public void RenderPositionHandle()
	{
		// Draws nothing until a solve has produced a handle, or while the constraint is hidden.
		if (!hasHandle || Hidden)
		{
			return;
		}

		Color col = DisplayColor;
		// A larger dark diamond under a smaller opaque one gives the marker an outline.
		ViewportDraw.Diamond(handle, 8f, new Color(0, 0, 0, 200));
		col.A = 255;
		ViewportDraw.Diamond(handle, 6f, col);
	}

	protected override void BuildProperties(Panel props)
	{
		var targetRow = PropertiesPanel.NewRow(props, "Target", "models/slot.png");
		// Displays "(none)" for a null slot; a change is stored through SetValue under the name
		// "target".
		PropertiesPanel.AddComboBox(targetRow, Target, Model.Slots, s => s?.Name ?? "(none)", s => SetValue("target", s, () => Target, x => Target = x)).Dock = Dock.Left;
		ConstraintProps.SetupOnly(targetRow);

		ConstraintProps.BoneList(PropertiesPanel.NewRow(props, "Bones", "models/bone.png"), Bones);

		var position = PropertiesPanel.NewRow(props, "Position", "models/pathconstraint.png");
		PropertiesPanel.AddKeyButton(position, this, KeyframeProperty.Path_Position);
		DropdownSelector<PositionMode> posMode = PropertiesPanel.AddEnumComboBox(position, PositionMode);
		// Created at 0; PositionDisplay then sets the suffix and the scaled value without firing
		// OnValueChanged.
		NumSlider posBox = ConstraintProps.Slider(position, 0, 2);
		PositionDisplay(posBox);
		ConstraintProps.Follow(posBox, () => (animating ? CurrentPosition : Position) * PositionScale());
		posBox.OnValueChanged += (s, o, v) =>
		{
			// The shown value is divided back by the scale: in percent mode, entering 40 stores
			// 0.4.
			Edit("position", (float)v / PositionScale(), () => Position, x => Position = x, x => CurrentPosition = x, KeyframeProperty.Path_Position);
		};
		posMode.OnSelectionChanged += (_, _, mode) =>
		{
			SetValue("position mode", mode, () => PositionMode, x => PositionMode = x);
			// A mode change can change the scale, so the slider is refreshed to show the same
			// stored value in the new unit.
			PositionDisplay(posBox);
		};
		// Modes are setup-only; the position and spacing values themselves can be keyed.
		ConstraintProps.SetupOnly(posMode);

		var spacing = PropertiesPanel.NewRow(props, "Spacing", "models/bonelength.png");
		PropertiesPanel.AddKeyButton(spacing, this, KeyframeProperty.Path_Spacing);
		DropdownSelector<SpacingMode> spaceMode = PropertiesPanel.AddEnumComboBox(spacing, SpacingMode);
		NumSlider spaceBox = ConstraintProps.Slider(spacing, 0, 2);
		SpacingDisplay(spaceBox);
		ConstraintProps.Follow(spaceBox, () => (animating ? CurrentSpacing : Spacing) * SpacingScale());
		spaceBox.OnValueChanged += (s, o, v) =>
		{
			Edit("spacing", (float)v / SpacingScale(), () => Spacing, x => Spacing = x, x => CurrentSpacing = x, KeyframeProperty.Path_Spacing);
		};
		spaceMode.OnSelectionChanged += (_, _, mode) =>
		{
			SetValue("spacing mode", mode, () => SpacingMode, x => SpacingMode = x);
			SpacingDisplay(spaceBox);
		};
		ConstraintProps.SetupOnly(spaceMode);

		var rotate = PropertiesPanel.NewRow(props, "Rotate", "models/rotate.png");
		PropertiesPanel.AddKeyButton(rotate, this, KeyframeProperty.Path_Mix);
		DropdownSelector<RotateMode> rotMode = PropertiesPanel.AddEnumComboBox(rotate, RotateMode);
		rotMode.OnSelectionChanged += (_, _, v) => SetValue("rotate mode", v, () => RotateMode, x => RotateMode = x);
		ConstraintProps.SetupOnly(rotMode);
		// Rotate and translate mixes both key through Path_Mix, so keying either row records that
		// shared property.
		ConstraintProps.Percent(rotate, () => animating ? CurrentRotateMix : RotateMix, v => Edit("rotate mix", v, () => RotateMix, x => RotateMix = x, x => CurrentRotateMix = x, KeyframeProperty.Path_Mix));
		var rotateOff = PropertiesPanel.NewRow(props, "Offset", "models/rotate.png");
		// The rotation offset is never keyed and is edited through SetValue only.
		ConstraintProps.Offset(rotateOff, "", "°", () => OffsetRotation, v => SetValue("rotate offset", v, () => OffsetRotation, x => OffsetRotation = x));
		ConstraintProps.SetupOnly(rotateOff);

		var translate = PropertiesPanel.NewRow(props, "Translate", "models/translate.png");
		PropertiesPanel.AddKeyButton(translate, this, KeyframeProperty.Path_Mix);
		ConstraintProps.Percent(translate, () => animating ? CurrentTranslateMix : TranslateMix, v => Edit("translate mix", v, () => TranslateMix, x => TranslateMix = x, x => CurrentTranslateMix = x, KeyframeProperty.Path_Mix));
	}

	// Percent modes are stored 0–1 but edited as 0–100%.
	private void SpacingDisplay(NumSlider spacing)
	{
		// Only LengthProportional spacing is a proportion; the other spacing modes use a scale of
		// 1.
		spacing.Suffix = SpacingMode == SpacingMode.LengthProportional ? "%" : "";
		spacing.SetValueNoUpdate((animating ? CurrentSpacing : Spacing) * SpacingScale());
	}
	private float SpacingScale() => SpacingMode == SpacingMode.LengthProportional ? 100 : 1;

	private void PositionDisplay(NumSlider position)
	{
		position.Suffix = PositionMode == PositionMode.Percent ? "%" : "";
		position.SetValueNoUpdate((animating ? CurrentPosition : Position) * PositionScale());
	}
	/// <summary>
	/// Example: a stored position of 0.25 in Percent mode shows as 25%; in other modes it shows as
	/// 0.25.
	/// </summary>
	private float PositionScale() => PositionMode == PositionMode.Percent ? 100 : 1;
}
