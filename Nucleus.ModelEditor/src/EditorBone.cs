/*
 * A bone: its setup pose (saved) and its current pose (what animations and tools change), its
 * children and slots, and its world transform, computed from its parent's on demand. Edits in
 * setup mode change both poses; in animate mode only the current one.
 */
using Newtonsoft.Json;
using Nucleus.Common.Types;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

/// <summary>
/// Each bone keeps two copies of its pose. The Setup* values are plain properties and are the ones
/// saved. The current values are ignored by JSON and sit on backing fields, and every setter of a
/// current value marks this bone's world transform, and the world transforms below it, as stale.
/// After loading, the current pose only matches the setup pose once ResetToSetupPose has run, which
/// EditorFile.Deserialize does through the model.
/// </summary>
public class EditorBone : IEditorType, IConstraintBone
{
	/// <summary>
	/// Left null until someone assigns it; AddModel and AddBone set it when they create the bone,
	/// and IsNameTaken and the Bone/Slot menu entries read it.
	/// </summary>
	public EditorModel Model { get; set; } = null!;
	public string Name { get; set; } = "";
	public float Length { get; set; }
	/// <summary>
	/// Null only on a model's root. CanDelete, RemoveBone and CanReparent use this to recognise the
	/// root.
	/// </summary>
	public EditorBone? Parent { get; set; }
	/// <summary>
	/// InvalidateTransform walks this list, so a bone must be listed in its parent's Children for
	/// parent changes to reach it. EditorFile.Reparent updates Children and Parent together.
	/// </summary>
	public List<EditorBone> Children { get; set; } = [];
	public List<EditorSlot> Slots { get; set; } = [];
	public bool SkinRequired { get; set; }
	public Color Color { get; set; } = new(155, 155, 155);

	public float SetupPositionX { get; set; }
	public float SetupPositionY { get; set; }
	public float SetupRotation { get; set; }
	/// <summary>
	/// Both setup scales start at 1, so a new bone is unscaled rather than collapsed to a point.
	/// </summary>
	public float SetupScaleX { get; set; } = 1;
	public float SetupScaleY { get; set; } = 1;
	public float SetupShearX { get; set; }
	public float SetupShearY { get; set; }
	/// <summary>
	/// Only ResetToSetupPose copies this into the current TransformMode; none of the Edit* methods
	/// touch either mode.
	/// </summary>
	public TransformMode SetupTransformMode { get; set; }

	/// <summary>
	/// Setting the current pose through these properties invalidates once per component.
	/// ApplyApplied and ResetToSetupPose write the backing fields directly and invalidate once at
	/// the end.
	/// </summary>
	[JsonIgnore] public float PositionX { get => positionX; set { positionX = value; InvalidateTransform(); } }
	[JsonIgnore] public float PositionY { get => positionY; set { positionY = value; InvalidateTransform(); } }
	[JsonIgnore] public float Rotation { get => rotation; set { rotation = value; InvalidateTransform(); } }
	[JsonIgnore] public float ScaleX { get => scaleX; set { scaleX = value; InvalidateTransform(); } }
	[JsonIgnore] public float ScaleY { get => scaleY; set { scaleY = value; InvalidateTransform(); } }
	[JsonIgnore] public float ShearX { get => shearX; set { shearX = value; InvalidateTransform(); } }
	[JsonIgnore] public float ShearY { get => shearY; set { shearY = value; InvalidateTransform(); } }
	[JsonIgnore] public TransformMode TransformMode { get => transformMode; set { transformMode = value; InvalidateTransform(); } }
	/// <summary>
	/// scaleX and scaleY start at 1 to match the setup defaults, so a bone reads as unscaled even
	/// before its first ResetToSetupPose.
	/// </summary>
	private float positionX, positionY, rotation, scaleX = 1, scaleY = 1, shearX, shearY;
	private TransformMode transformMode;

	/// <summary>
	/// The vector setters assign X and then Y through the component properties. On the current pose
	/// this invalidates the subtree twice.
	/// </summary>
	[JsonIgnore] public Vector2F SetupPosition { get => new(SetupPositionX, SetupPositionY); set { SetupPositionX = value.X; SetupPositionY = value.Y; } }
	[JsonIgnore] public Vector2F SetupScale { get => new(SetupScaleX, SetupScaleY); set { SetupScaleX = value.X; SetupScaleY = value.Y; } }
	[JsonIgnore] public Vector2F SetupShear { get => new(SetupShearX, SetupShearY); set { SetupShearX = value.X; SetupShearY = value.Y; } }
	[JsonIgnore] public Vector2F Position { get => new(PositionX, PositionY); set { PositionX = value.X; PositionY = value.Y; } }
	[JsonIgnore] public Vector2F Scale { get => new(ScaleX, ScaleY); set { ScaleX = value.X; ScaleY = value.Y; } }
	[JsonIgnore] public Vector2F Shear { get => new(ShearX, ShearY); set { ShearX = value.X; ShearY = value.Y; } }

	/// <summary>
	/// Editor view state, not saved. EditorClipping skips slots whose bone has IsActive false.
	/// </summary>
	[JsonIgnore] public bool Hovered { get; set; }
	[JsonIgnore] public bool Selected { get; set; }
	[JsonIgnore] public bool Hidden { get; set; }
	[JsonIgnore] public bool IsActive { get; set; } = true;

	/// <summary>
	/// A cache for WorldTransform. worldValid starts false, so the first read computes the
	/// transform.
	/// </summary>
	private Transformation worldTransform;
	private bool worldValid;

	/// <summary>The bone's transform in model space, recomputed after any change up its chain.</summary>
	[JsonIgnore]
	public Transformation WorldTransform
	{
		get
		{
			// The result stays valid because any change to this bone or to an ancestor clears
			// worldValid here through InvalidateTransform. After an invalidation, the first read
			// recomputes every stale ancestor on the way up to the root.
			if (!worldValid)
			{
				// The parent's WorldTransform getter recurses up the chain; the root composes with
				// the identity. Assigning Parent does not invalidate by itself, which is why
				// EditorFile's Move follows it with ResetToSetupPose.
				worldTransform = Transformation.CalculateWorldTransformation(Position, Rotation, Scale, Shear, TransformMode, Parent?.WorldTransform ?? Transformation.Identity);
				worldValid = true;
			}
			return worldTransform;
		}
	}

	/// <summary>The local pose constraints read and write; <see cref="ResetApplied"/> takes the current pose.</summary>
	[JsonIgnore] public BoneApplied Applied { get; } = new();

	/// <summary>
	/// Call this before constraints run so they start from the current pose. The transform mode is
	/// not copied.
	/// </summary>
	public void ResetApplied()
	{
		(Applied.Rotation, Applied.X, Applied.Y) = (Rotation, PositionX, PositionY);
		(Applied.ScaleX, Applied.ScaleY, Applied.ShearX, Applied.ShearY) = (ScaleX, ScaleY, ShearX, ShearY);
	}

	/// <summary>A constraint's result becomes the current pose.</summary>
	public void ApplyApplied()
	{
		(positionX, positionY, rotation) = (Applied.X, Applied.Y, Applied.Rotation);
		(scaleX, scaleY, shearX, shearY) = (Applied.ScaleX, Applied.ScaleY, Applied.ShearX, Applied.ShearY);
		// The backing fields bypass the property setters, so the subtree has to be invalidated
		// here explicitly.
		InvalidateTransform();
	}

	/// <summary>
	/// Recurses depth-first through Children with no visited set, so a bone must never become its
	/// own ancestor. CanReparent guards against that with IsUnder.
	/// </summary>
	public void InvalidateTransform()
	{
		worldValid = false;
		foreach (EditorBone child in Children)
			child.InvalidateTransform();
	}

	/// <summary>Puts the current pose back to the setup pose.</summary>
	public void ResetToSetupPose()
	{
		(positionX, positionY, rotation) = (SetupPositionX, SetupPositionY, SetupRotation);
		(scaleX, scaleY, shearX, shearY, transformMode) = (SetupScaleX, SetupScaleY, SetupShearX, SetupShearY, SetupTransformMode);
		// Also restores the transform mode, then invalidates the subtree once.
		InvalidateTransform();
	}

	/// <summary>
	/// Used in undo names such as "Rename bone" and in messages.
	/// </summary>
	public string SingleName => "bone";
	public string PluralName => "bones";
	public string GetName() => Name;
	public EditorModel GetModel() => Model;
	public bool CanHide() => true;
	public bool CanRename() => true;
	/// <summary>
	/// Only the root can't be deleted, which matches the check in RemoveBone.
	/// </summary>
	public bool CanDelete() => Parent != null;
	public bool CanKeyframe() => true;
	/// <summary>
	/// Leaves this bone out of the check, so renaming a bone to its own name counts as free.
	/// </summary>
	public bool IsNameTaken(string name) => Model.GetAllBones().Any(x => x != this && x.Name == name);
	/// <summary>
	/// Goes through the active file so the rename is recorded for undo.
	/// </summary>
	public EditorResult Rename(string newName) => ModelEditor.Active.File.RenameBone(this, newName);
	public EditorResult Remove() => ModelEditor.Active.File.RemoveBone(this);
	public IEditorType? DeferTransformationsTo() => this;

	public void BuildTopOperators(Panel props, PreUIDeterminations determinations)
	{
		PropertiesPanel.DeleteOperator(this, props, determinations);
		PropertiesPanel.RenameOperator(this, props, determinations);
	}

	public void BuildOperators(Panel buttons, PreUIDeterminations determinations)
	{
		// Bone and Slot add at once and select the new object; ResultOrThrow throws if the add
		// failed. The three constraint entries start an operator instead.
		PropertiesPanel.NewMenu(buttons, [
			new("Bone", () => ModelEditor.Active.SelectObject(ModelEditor.Active.File.AddBone(Model, this).ResultOrThrow)),
			new("Slot", () => ModelEditor.Active.SelectObject(ModelEditor.Active.File.AddSlot(Model, this).ResultOrThrow)),
			new("IK Constraint", () => PropertiesPanel.StartOperator(new UI.Operators.NewConstraintOperator { Kind = UI.Operators.NewConstraintKind.IK })),
			new("Transform Constraint", () => PropertiesPanel.StartOperator(new UI.Operators.NewConstraintOperator { Kind = UI.Operators.NewConstraintKind.Transform })),
			new("Path Constraint", () => PropertiesPanel.StartOperator(new UI.Operators.NewConstraintOperator { Kind = UI.Operators.NewConstraintKind.Path })),
		]);
		PropertiesPanel.OperatorButton<UI.Operators.SetParentOperator>(buttons, "Set Parent", "models/setparent.png");
	}

	/// <summary>The transform fields read and write through <see cref="TransformAxes"/> in the viewport's mode.</summary>
	public void BuildProperties(Panel props, PreUIDeterminations determinations)
	{
		// Translate, Rotate and Scale read and write in the viewport's current mode. Shear and
		// Length always use the local values.
		var translate = PropertiesPanel.NewRow(props, "Translate", "models/translate.png");
		Pair(translate, () => TransformAxes.GetTranslation(this, TransformAxes.Mode), (axis, v) => TransformAxes.SetTranslation(this, axis, v, TransformAxes.Mode), KeyframeProperty.Bone_Translation);
		var rotate = PropertiesPanel.NewRow(props, "Rotate", "models/rotate.png");
		ConstraintProps.Offset(rotate, "", "°", () => TransformAxes.GetRotation(this, TransformAxes.Mode),
			v => EditTransform(KeyframeProperty.Bone_Rotation, () => TransformAxes.SetRotation(this, v, TransformAxes.Mode)));
		var scale = PropertiesPanel.NewRow(props, "Scale", "models/scale.png");
		Pair(scale, () => TransformAxes.GetScale(this, TransformAxes.Mode), (axis, v) => TransformAxes.SetScale(this, axis, v, TransformAxes.Mode), KeyframeProperty.Bone_Scale);
		var shear = PropertiesPanel.NewRow(props, "Shear", "models/shear.png");
		// Axis 0 is X; any other axis is Y.
		Pair(shear, () => Shear, (axis, v) => { if (axis == 0) EditShearX(v); else EditShearY(v); }, KeyframeProperty.Bone_Shear);
		var length = PropertiesPanel.NewRow(props, "Length");
		// Length isn't keyed in animations. It goes through SetProperty, so drag steps on it merge
		// into one undo entry keyed by (this, "length").
		PropertiesPanel.AddNumSlider(length, Length).OnValueChanged += (_, _, v) =>
			ModelEditor.Active.File.SetProperty(this, "length", (float)v, () => Length, x => Length = x);
	}

	/// <summary>An X and a Y field side by side.</summary>
	private void Pair(Panel row, Func<Vector2F> get, Action<int, float> set, KeyframeProperty property)
	{
		// The X field is docked left at a fixed width of 112, and the Y field takes the rest of
		// the row.
		var x = ConstraintProps.Offset(row, "X ", "", () => get().X, v => EditTransform(property, () => set(0, v)));
		(x.Dock, x.Size) = (Dock.Left, new(112, 0));
		ConstraintProps.Offset(row, "Y ", "", () => get().Y, v => EditTransform(property, () => set(1, v)));
	}

	/// <summary>An undoable transform edit, keyed in animate mode.</summary>
	private void EditTransform(KeyframeProperty property, Action edit)
	{
		// The order matters. The transform is tracked before the edit, the subtree is invalidated
		// and an update queued after it, and the key comes last because PoseEdited reads the value
		// that was just set.
		ModelEditor.Active.Actions.TrackTransform(this);
		edit();
		ModelEditor.Active.File.NotifyTransformed(this);
		ModelEditor.Active.File.PoseEdited(this, property);
	}

	public bool CanTranslate() => true;
	public bool CanRotate() => true;
	public bool CanScale() => true;
	public bool CanShear() => true;

	/// <summary>The position in world space is the transform's origin; parent space reads the local values.</summary>
	public float GetTranslationX(UserTransformMode mode = UserTransformMode.LocalSpace) => mode == UserTransformMode.WorldSpace ? WorldTransform.X : PositionX;
	/// <summary>
	/// In world space this is the world transform's translation; otherwise it is the local
	/// PositionY.
	/// </summary>
	public float GetTranslationY(UserTransformMode mode = UserTransformMode.LocalSpace) => mode == UserTransformMode.WorldSpace ? WorldTransform.Y : PositionY;
	public float GetRotation(UserTransformMode mode = UserTransformMode.LocalSpace) => mode == UserTransformMode.WorldSpace ? GetWorldRotation() : Rotation;
	/// <summary>
	/// Scale and shear have no world-space variant; these always return the local values.
	/// </summary>
	public float GetScaleX() => ScaleX;
	public float GetScaleY() => ScaleY;
	public float GetShearX() => ShearX;
	public float GetShearY() => ShearY;
	public float GetWorldRotation() => WorldTransform.GetRotation();
	public Vector2F GetWorldPosition() => WorldTransform.Translation;

	/// <summary>
	/// True when no editor is active, because null is not true. In that case edits write the setup
	/// pose as well.
	/// </summary>
	private static bool Setup => ModelEditor.Active?.AnimationMode != true;

	public void EditTranslationX(float value, UserTransformMode mode = UserTransformMode.LocalSpace)
	{
		// The target X is paired with the bone's current world Y, mapped into the parent's space,
		// and only the local X of the result is kept. For example, with a parent only translated
		// by (100, 0), a world X of 150 gives a local X of 50.
		if (mode == UserTransformMode.WorldSpace)
			value = ParentWorld.WorldToLocal(value, WorldTransform.Y).X;
		PositionX = value;
		// In setup mode the setup pose is written too, so the setup and current poses stay equal.
		if (Setup) SetupPositionX = value;
	}

	public void EditTranslationY(float value, UserTransformMode mode = UserTransformMode.LocalSpace)
	{
		// The mirror of EditTranslationX: the current world X is held, and only the local Y of the
		// mapped point is kept.
		if (mode == UserTransformMode.WorldSpace)
			value = ParentWorld.WorldToLocal(WorldTransform.X, value).Y;
		PositionY = value;
		if (Setup) SetupPositionY = value;
	}

	/// <summary>Sets the rotation; a world rotation is turned into the local one that gives it.</summary>
	public void EditRotation(float value, bool localTo = true)
	{
		// The world change is applied as a local delta. Example: local rotation 30 with world
		// rotation 50 and a target of 80 gives 30 + (80 - 50) = 60.
		if (!localTo)
			value = Rotation + (value - GetWorldRotation());
		Rotation = value;
		if (Setup) SetupRotation = value;
	}

	/// <summary>
	/// Each Edit* method sets the current value, which invalidates the subtree, and in setup mode
	/// the setup value too. None of them record undo; callers track the transform first.
	/// </summary>
	public void EditScaleX(float value) { ScaleX = value; if (Setup) SetupScaleX = value; }
	public void EditScaleY(float value) { ScaleY = value; if (Setup) SetupScaleY = value; }
	public void EditShearX(float value) { ShearX = value; if (Setup) SetupShearX = value; }
	public void EditShearY(float value) { ShearY = value; if (Setup) SetupShearY = value; }

	/// <summary>
	/// The identity for the root. Used to turn world positions into this bone's local space.
	/// </summary>
	[JsonIgnore] public Transformation ParentWorld => Parent?.WorldTransform ?? Transformation.Identity;
}
