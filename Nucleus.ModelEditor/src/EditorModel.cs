/*
 * A model: a bone tree under its root, its slots in draw order, skins, events and animations. The
 * flat bone list is rebuilt on demand after the tree changes.
 */
using Newtonsoft.Json;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

public class EditorModel : IEditorType
{
	public string Name { get; set; } = "model";
	public EditorBone Root { get; set; } = null!;
	public List<EditorSlot> Slots { get; set; } = [];
	public List<EditorSkin> Skins { get; set; } = [];
	public List<EditorEvent> Events { get; set; } = [];
	public List<EditorIkConstraint> IkConstraints { get; set; } = [];
	public List<EditorTransformConstraint> TransformConstraints { get; set; } = [];
	public List<EditorPathConstraint> PathConstraints { get; set; } = [];
	/// <summary>Animations are named by "/"-paths; folders made before any animation is in them are kept here.</summary>
	public List<EditorAnimation> Animations { get; set; } = [];
	public List<string> AnimationFolders { get; set; } = [];
	public bool Export { get; set; } = true;

	[JsonIgnore] public EditorSkin? ActiveSkin { get; set; }
	[JsonIgnore] public EditorAnimation? ActiveAnimation { get; set; }
	/// <summary>The draw order an animation set, or null for the setup order.</summary>
	[JsonIgnore] public List<EditorSlot>? AnimatedDrawOrder { get; set; }
	[JsonIgnore] public List<EditorSlot> DrawOrder => AnimatedDrawOrder ?? Slots;
	/// <summary>Clips the slots after a clipping attachment while the model is drawn.</summary>
	[JsonIgnore] public EditorClipping Clipping { get; } = new();

	[JsonIgnore] public bool Hovered { get; set; }
	[JsonIgnore] public bool Selected { get; set; }
	[JsonIgnore] public bool Hidden { get; set; }

	private List<EditorBone>? bones;

	/// <summary>Every bone, parents before their children.</summary>
	public IEnumerable<EditorBone> GetAllBones()
	{
		if (bones == null)
		{
			bones = [];
			if (Root != null)
				Walk(Root);
		}
		return bones;

		void Walk(EditorBone bone)
		{
			bones.Add(bone);
			foreach (EditorBone child in bone.Children)
				Walk(child);
		}
	}

	public void InvalidateBonesList() => bones = null;

	public IEnumerable<EditorConstraint> GetAllConstraints()
		=> IkConstraints.Cast<EditorConstraint>().Concat(TransformConstraints).Concat(PathConstraints);

	private EditorConstraintSolver? solver;

	/// <summary>Solves the constraints on the current pose.</summary>
	public void UpdateConstraints() => (solver ??= new EditorConstraintSolver(this)).Update();

	public EditorSlot? FindSlot(string name) => Slots.Find(x => x.Name == name);

	public void ResetToSetupPose()
	{
		foreach (EditorBone bone in GetAllBones())
			bone.ResetToSetupPose();
		foreach (EditorSlot slot in Slots)
			slot.ResetToSetupPose();
		foreach (EditorConstraint constraint in GetAllConstraints())
			constraint.ResetToSetupPose();
		foreach (EditorEvent e in Events)
			e.ResetToSetupPose();
		AnimatedDrawOrder = null;
	}

	public string SingleName => "model";
	public string PluralName => "models";
	public string GetName() => Name;
	public EditorModel GetModel() => this;
	public bool CanHide() => true;
	public bool CanRename() => true;
	public bool IsNameTaken(string name) => ModelEditor.Active.File.Models.Any(x => x != this && x.Name == name);
	public EditorResult Rename(string newName) => ModelEditor.Active.File.RenameModel(this, newName);

	public void BuildTopOperators(Panel props, PreUIDeterminations determinations)
		=> PropertiesPanel.RenameOperator(this, props, determinations);

	public void BuildOperators(Panel buttons, PreUIDeterminations determinations)
		=> PropertiesPanel.NewMenu(buttons, [
			new("Skin", () => PropertiesPanel.NewSkinDialog(ModelEditor.Active.File, this)),
			new("Event", () => ModelEditor.Active.SelectObject(ModelEditor.Active.File.AddEvent(this).ResultOrThrow)),
		]);
}
