/*
 * The outliner: each model's bone tree with the slots on each bone and their attachments, its constraints and events,
 * its skins and its animations (in their folders), as indented rows. A click selects the row's
 * object (ctrl adds it), or picks it for a running operator. Rebuilt when the file or its history
 * changes.
 */
using Nucleus.Common.Input;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

/// <summary>
/// Rebuilds a flat list of indented OutlinerNode rows whenever the open file or the history version
/// differs from what it last showed; a depth field is raised and lowered around each nested group
/// as the rows are added. Each row keeps the object it stands for and paints itself highlighted
/// when that object is selected and grayed when it is hidden. A click hands the object to the
/// running operator if there is one and its HoverTest accepts it, ending the operator as completed;
/// otherwise it selects the object, adding to the selection with Ctrl.
/// </summary>
public class OutlinerNode : Button
{
	public IEditorType? Item { get; }
	public int Depth { get; }

	public OutlinerNode(Element parent, string text, IEditorType? item, int depth) : base(parent, text)
	{
		Item = item;
		Depth = depth;
		Dock = Dock.Top;
		Size = new(0, 24);
		TextAlignment = Anchor.CenterLeft;
		PaintBorderEnabled = false;
	}

	public override void PaintBackground(float width, float height)
	{
		BackgroundColor = Item?.Selected == true ? new(50, 80, 140) : new(30, 32, 38);
		base.PaintBackground(width, height);
	}

	public override void Paint(float width, float height)
	{
		Core.Graphics2D.SetDrawColor(Item?.Hidden == true ? new(120, 120, 120) : TextColor);
		// Indent grows 16 pixels per level: depth 2 starts the text at 40.
		Core.Graphics2D.DrawText(8 + Depth * 16, height / 2, Text, Font, 16, Anchor.CenterLeft);
	}

	protected override void Clicked(FrameState state, ButtonCode button)
	{
		ModelEditor editor = ModelEditor.Active;
		// Rows made by AddNode have no object and ignore clicks.
		if (Item == null) return;
		if (editor.File.ActiveOperator is { } op)
		{
			// A rejected pick leaves the operator running.
			if (!op.HoverTest(Item)) return;
			op.Selected(editor, Item);
			op.Deactivate(true);
			editor.File.ActiveOperator = null;
			return;
		}
		editor.SelectObject(Item, state.Keyboard.ControlDown);
	}
}

public class OutlinerPanel : Panel, IContainsOutlinerNodes
{
	/// <summary>
	/// -1 makes the first Think build the list.
	/// </summary>
	private int version = -1;
	private EditorFile? file;
	private int depth;

	public OutlinerPanel(Element parent) : base(parent) => Clipping = true;

	public OutlinerNode AddNode(string text, string? icon = null) => new(this, text, null, depth);

	private OutlinerNode Add(IEditorType item, string? text = null) => new(this, text ?? item.GetName(), item, depth);

	protected override void OnThink()
	{
		ModelEditor editor = ModelEditor.Active;
		if (editor.File == file && editor.Actions.Version == version)
			return;
		file = editor.File;
		version = editor.Actions.Version;
		ClearChildren();
		foreach (EditorModel model in file.Models)
		{
			depth = 0;
			Add(model);
			depth = 1;
			AddBone(model.Root);
			depth = 1;
			foreach (EditorConstraint constraint in model.GetAllConstraints().OrderBy(c => c.Order))
				Add(constraint);
			foreach (EditorEvent e in model.Events)
				Add(e);
			Add(new SkinsList { Model = model });
			depth = 2;
			foreach (EditorSkin skin in model.Skins)
				Add(skin);
			depth = 1;
			Add(new AnimationsList { Model = model });
			foreach (string folder in file.AnimationFolderPaths(model).Order())
			{
				// Nested by slash count: "walk/run" has one slash, so it sits at depth 3.
				depth = 2 + folder.Count(c => c == '/');
				Add(new AnimationFolder { Model = model, Path = folder });
			}
			foreach (EditorAnimation animation in model.Animations.OrderBy(x => x.Name))
			{
				depth = 2 + animation.Name.Count(c => c == '/');
				Add(animation, AnimationFolder.Leaf(animation.Name));
			}
		}
	}

	private void AddBone(EditorBone bone)
	{
		Add(bone);
		// Raised for the bone's contents and lowered at the end, so siblings return to the bone's
		// own depth.
		depth++;
		foreach (EditorSlot slot in bone.Slots)
		{
			Add(slot);
			depth++;
			foreach (EditorAttachment attachment in slot.Attachments)
				Add(attachment, attachment == slot.SetupActiveAttachment ? attachment.Name + "  (shown)" : attachment.Name);
			depth--;
		}
		foreach (EditorBone child in bone.Children)
			AddBone(child);
		depth--;
	}
}
