/*
 * A slot: a draw-order entry on a bone that holds attachments and a colour, one of which is shown.
 * Also a skin, a named set of skin-only bones and constraints.
 */
using Newtonsoft.Json;
using Nucleus.Common.Types;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

/// <summary>
/// Current colours and active attachment are not serialized; ResetToSetupPose copies the setup
/// values into them.
/// </summary>
public class EditorSlot : IEditorType
{
	public string Name { get; set; } = "";
	public EditorBone Bone { get; set; } = null!;
	public List<EditorAttachment> Attachments { get; set; } = [];

	public Color SetupColor { get; set; } = Color.White;
	public Color SetupDarkColor { get; set; } = Color.Black;
	public bool TintBlack { get; set; }
	public EditorAttachment? SetupActiveAttachment { get; set; }

	[JsonIgnore] public Color Color { get; set; } = Color.White;
	[JsonIgnore] public Color DarkColor { get; set; } = Color.Black;
	[JsonIgnore] public EditorAttachment? ActiveAttachment { get; set; }

	[JsonIgnore] public bool Hovered { get; set; }
	[JsonIgnore] public bool Selected { get; set; }
	[JsonIgnore] public bool Hidden { get; set; }

	public EditorAttachment? GetActiveAttachment() => ActiveAttachment;

	/// <summary>True when another attachment of this slot in the same skin has the name.</summary>
	public bool IsAttachmentNameTaken(string name, EditorSkin? skin = null)
		=> Attachments.Any(x => x.Name == name && x.Skin == skin);

	/// <summary>
	/// Returns the slot to its saved setup pose.
	/// </summary>
	public void ResetToSetupPose()
	{
		Color = SetupColor;
		DarkColor = SetupDarkColor;
		ActiveAttachment = SetupActiveAttachment;
		// Clearing both deform maps makes CalculateVertexWorldPosition use only the bound or local
		// vertex positions again, with no animation offsets.
		foreach (EditorVertexAttachment attachment in Attachments.OfType<EditorVertexAttachment>())
			(attachment.CurrentDeform, attachment.CurrentBoneDeform) = (null, null);
	}

	public string SingleName => "slot";
	public string PluralName => "slots";
	public string GetName() => Name;
	public EditorModel GetModel() => Bone.Model;
	public bool CanHide() => true;
	public bool CanRename() => true;
	public bool CanDelete() => true;
	public bool CanKeyframe() => true;
	/// <summary>
	/// Skips this slot itself, so renaming a slot to its current name is not reported as taken.
	/// Uniqueness covers all slots in the model, not just those on the same bone.
	/// </summary>
	public bool IsNameTaken(string name) => Bone.Model.Slots.Any(x => x != this && x.Name == name);
	public EditorResult Rename(string newName) => ModelEditor.Active.File.RenameSlot(this, newName);
	public EditorResult Remove() => ModelEditor.Active.File.RemoveSlot(this);
	/// <summary>
	/// Moving a slot moves its bone. CanTranslate and GetWorldPosition below also read from the
	/// bone.
	/// </summary>
	public IEditorType? DeferTransformationsTo() => Bone;

	public void BuildTopOperators(Panel props, PreUIDeterminations determinations)
	{
		PropertiesPanel.DeleteOperator(this, props, determinations);
		PropertiesPanel.RenameOperator(this, props, determinations);
	}

	public void BuildOperators(Panel buttons, PreUIDeterminations determinations)
	{
		EditorFile file = ModelEditor.Active.File;
		// Region and Mesh first ask for an image path through ImageDialog. Path and Clipping are
		// added at once, and the new attachment is selected.
		PropertiesPanel.NewMenu(buttons, [
			new("Region...", () => ImageDialog("New Region", path => file.AddRegionAttachment(this, path))),
			new("Mesh...", () => ImageDialog("New Mesh", path => file.AddMeshAttachment(this, path))),
			new("Path", () => ModelEditor.Active.SelectObject(file.AddPathAttachment(this).ResultOrThrow)),
			new("Clipping", () => ModelEditor.Active.SelectObject(file.AddClippingAttachment(this).ResultOrThrow)),
		]);
		PropertiesPanel.OperatorButton<UI.Operators.SetParentOperator>(buttons, "Set Parent", "models/setparent.png");
	}

	/// <summary>Asks for a PNG's path and makes an attachment of it; a failure says why and asks again.</summary>
	private static void ImageDialog<T>(string title, Func<string, EditorReturnResult<T>> create) where T : EditorAttachment
		=> EditorDialogs.TextInput(title, "Path of the PNG image.", "", true, path =>
		{
			// The path is trimmed before it is used. On failure, the confirm dialog's action calls
			// ImageDialog again with the same create callback, so the user can retry until it
			// succeeds or they cancel.
			var created = create(path.Trim());
			if (created.Failed)
				EditorDialogs.ConfirmAction(title, created.Reason, true, () => ImageDialog(title, create));
			else
				ModelEditor.Active.SelectObject(created.Result);
		});

	public void BuildProperties(Panel props, PreUIDeterminations determinations)
	{
		// In animate mode the colour and the shown attachment are posed and keyed at the playhead.
		EditorFile file = ModelEditor.Active.File;
		// This snapshot only chooses which value the controls show when the panel is built. The
		// change handlers check the mode again, because it may change while the panel is open.
		bool animating = ModelEditor.Active.AnimationMode;
		var color = PropertiesPanel.NewRow(props, "Color", "models/color.png");
		// In setup mode, SetProperty gets the old value from the getter and sets both SetupColor
		// and Color, so the viewport updates at once. In animate mode, only the posed Color
		// changes, and PoseEdited records it under Slot_Color.
		PropertiesPanel.AddColorSelector(color, animating ? Color : SetupColor).OnColorChanged += (_, ref c) =>
		{
			if (!ModelEditor.Active.AnimationMode)
				file.SetProperty(this, "color", c, () => SetupColor, x => { SetupColor = x; Color = x; });
			else
			{
				Color = c;
				file.PoseEdited(this, KeyframeProperty.Slot_Color);
			}
		};
		var attachment = PropertiesPanel.NewRow(props, "Attachment", "models/paperclip.png");
		// The choices are this slot's attachments plus null, which is shown as "(none)". Setup and
		// animate modes write values the same way as the colour row above.
		PropertiesPanel.AddComboBox(attachment, animating ? ActiveAttachment : SetupActiveAttachment, Attachments, a => a?.Name ?? "(none)", a =>
		{
			if (!ModelEditor.Active.AnimationMode)
				file.SetProperty(this, "attachment", a, () => SetupActiveAttachment, x => { SetupActiveAttachment = x; ActiveAttachment = x; });
			else
			{
				ActiveAttachment = a;
				file.PoseEdited(this, KeyframeProperty.Slot_Attachment);
			}
		});
	}

	public bool CanTranslate() => Bone.CanTranslate();
	public Vector2F GetWorldPosition() => Bone.GetWorldPosition();
}

/// <summary>
/// A skin's name must be unique among the model's skins. Its bone and constraint lists are stored
/// with the model.
/// </summary>
public class EditorSkin : IEditorType
{
	public string Name { get; set; } = "";
	public EditorModel Model { get; set; } = null!;
	public List<EditorBone> Bones { get; set; } = [];
	public List<EditorConstraint> Constraints { get; set; } = [];

	[JsonIgnore] public bool Hovered { get; set; }
	[JsonIgnore] public bool Selected { get; set; }
	[JsonIgnore] public bool Hidden { get; set; }

	public string SingleName => "skin";
	public string PluralName => "skins";
	public string GetName() => Name;
	public EditorModel GetModel() => Model;
	/// <summary>
	/// Skins cannot be hidden. Hovered, Selected and Hidden are kept only for the editor and are
	/// not saved.
	/// </summary>
	public bool CanHide() => false;
	public bool CanRename() => true;
	public bool CanDelete() => true;
	public bool IsNameTaken(string name) => Model.Skins.Any(x => x != this && x.Name == name);
	public EditorResult Rename(string newName) => ModelEditor.Active.File.RenameSkin(this, newName);
	public EditorResult Remove() => ModelEditor.Active.File.RemoveSkin(this);

	public void BuildTopOperators(Panel props, PreUIDeterminations determinations)
	{
		PropertiesPanel.DeleteOperator(this, props, determinations);
		PropertiesPanel.RenameOperator(this, props, determinations);
	}

	/// <summary>
	/// Skins add no operators beyond delete and rename.
	/// </summary>
	public void BuildOperators(Panel buttons, PreUIDeterminations determinations) { }
}
