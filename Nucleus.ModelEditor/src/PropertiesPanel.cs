/*
 * The properties panel: for the selection it shows the last selected object's top operators
 * (delete, rename), its operators (new ..., set parent) and its properties, rebuilt whenever the
 * selection or the file changes. Its static builders make the rows and controls the objects use.
 */
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace Nucleus.ModelEditor;

public class PropertiesPanel : Panel
{
	private object? shown;
	private int version = -1;

	public PropertiesPanel(Element parent) : base(parent)
	{
		DockPadding = RectangleF.TLRB(4);
	}

	/// <summary>What every Build* call gets: the selection and what it has in common.</summary>
	public static PreUIDeterminations Determine(IEnumerable<IEditorType> selection)
	{
		IEditorType[] selected = [.. selection];
		Type? shared = selected.Select(x => x.GetType()).Distinct().Count() == 1 ? selected[0].GetType() : null;
		return new PreUIDeterminations
		{
			Selected = selected, Count = selected.Length, First = selected.FirstOrDefault(), Last = selected.LastOrDefault(),
			OnlySelectedOne = selected.Length == 1, AllShareAType = shared != null, SharedType = shared,
		};
	}

	protected override void OnThink()
	{
		ModelEditor editor = ModelEditor.Active;
		if (editor.LastSelectedObject == shown && editor.Actions.Version == version)
			return;
		shown = editor.LastSelectedObject;
		version = editor.Actions.Version;
		ClearChildren();
		Size = new(shown == null ? 0 : 340, 0);
		if (editor.LastSelectedObject is not { } item)
			return;
		PreUIDeterminations determinations = Determine(editor.SelectedObjects);
		new Label(this, $"{char.ToUpperInvariant(item.SingleName[0])}{item.SingleName[1..]}: {item.GetName()}") { Dock = Dock.Top, Size = new(0, 30), TextSize = 20 };
		var top = new Panel(this) { Dock = Dock.Top, Size = new(0, 32), PaintBorderEnabled = false };
		item.BuildTopOperators(top, determinations);
		var buttons = new Panel(this) { Dock = Dock.Top, Size = new(0, 32), PaintBorderEnabled = false };
		item.BuildOperators(buttons, determinations);
		item.BuildProperties(this, determinations);
	}

	/// <summary>
	/// A labelled row; controls go in the returned inner panel. They sit side by side in the order added, a checkbox
	/// with the label after it, and go on to a new line when the next doesn't fit; the filling ones share what the
	/// others on their line leave, each at least as wide as it was made. The row is as tall as its lines; a control
	/// wider than the room beside the caption puts the caption on a line of its own, above the controls.
	/// </summary>
	public class InnerRow(Panel row, Label caption) : Panel(row)
	{
		private const float LINE = 30;
		private readonly Dictionary<Element, float> fills = [];

		protected override void PerformLayout(float width, float height)
		{
			Element[] shown = [.. Children.Where(c => c.Visible && c.Dock != Dock.Right)];
			foreach (Element c in shown.Where(c => c.Dock == Dock.Fill)) fills[c] = c.Size.X;
			float Need(Element c) => fills.GetValueOrDefault(c, c.Size.X) + c.DockMargin.X + c.DockMargin.W;
			List<List<Element>> units = [];
			for (int i = 0; i < shown.Length; i++)
				if (i > 0 && shown[i - 1] is Checkbox && shown[i] is Label) units[^1].Add(shown[i]);
				else units.Add([shown[i]]);
			float room = GetParent()!.GetRenderBounds().W - Children.Where(c => c.Visible && c.Dock == Dock.Right).Sum(c => c.Size.X + c.DockMargin.X + c.DockMargin.W);
			bool above = units.Any(u => u.Sum(Need) > room - caption.Size.X);
			caption.Dock = above ? Dock.Top : Dock.Left;
			room -= above ? 0 : caption.Size.X;
			List<List<Element>> lines = [[]];
			float used = 0;
			foreach (List<Element> unit in units)
			{
				if (used + unit.Sum(Need) > room && lines[^1].Count > 0)
				{
					lines.Add([]);
					used = 0;
				}
				lines[^1].AddRange(unit);
				used += unit.Sum(Need);
			}
			for (int l = 0; l < lines.Count; l++)
			{
				float share = (room - lines[l].Where(c => !fills.ContainsKey(c)).Sum(Need)) / Math.Max(1, lines[l].Count(fills.ContainsKey)), x = 0;
				foreach (Element c in lines[l])
				{
					RectangleF m = c.DockMargin;
					float w = fills.ContainsKey(c) ? share - m.X - m.W : c.Size.X;
					(c.Dock, c.Position, c.Size) = (Dock.None, new(x + m.X, l * LINE + m.Y), new(w, LINE - m.Y - m.H));
					x += w + m.X + m.W;
				}
			}
			GetParent()!.Size = new(0, (lines.Count + (above ? 1 : 0)) * LINE);
		}
	}

	public static InnerRow NewRow(Panel props, string text, string? icon = null)
	{
		var row = new Panel(props) { Dock = Dock.Top, Size = new(0, 30), PaintBorderEnabled = false, PaintBackgroundEnabled = false };
		return new InnerRow(row, new Label(row, text) { Dock = Dock.Left, Size = new(110, 30) }) { Dock = Dock.Fill, PaintBorderEnabled = false, PaintBackgroundEnabled = false };
	}

	/// <summary>A panel filling the rest of a row, for a control of its own.</summary>
	public static Panel AddInternalPropPanel(Panel row)
		=> new(row) { Dock = Dock.Fill, PaintBorderEnabled = false, PaintBackgroundEnabled = false };

	public static Checkbox AddLabeledCheckbox(Panel row, string text, bool value)
	{
		var box = new Checkbox(row) { Dock = Dock.Left, Checked = value };
		new Label(row, text) { Dock = Dock.Left, Size = new(Core.Graphics2D.GetTextSize(text, "Noto Sans", 18).X + 12, 0) };
		return box;
	}

	/// <summary>A dropdown of <paramref name="options"/> named by <paramref name="name"/>; a pick calls <paramref name="changed"/>.</summary>
	public static Element AddComboBox<T>(Panel row, T? value, IEnumerable<T> options, Func<T?, string> name, Action<T?> changed)
	{
		var box = new DropdownSelector<T?>(row, [default, .. options], value, name) { Dock = Dock.Fill };
		box.OnSelectionChanged += (_, _, picked) => changed(picked);
		return box;
	}

	public static DropdownSelector<T> AddEnumComboBox<T>(Panel row, T value) where T : struct, Enum
	{
		DropdownSelector<T> box = DropdownSelector<T>.FromEnum(row, value);
		box.Dock = Dock.Fill;
		return box;
	}

	public static Button ButtonIcon(Panel buttons, string text, string icon, Action<Element, ButtonCode> clicked)
	{
		var button = new Button(buttons, text) { Dock = Dock.Left, Size = new(100, 0) };
		button.OnButtonClick += clicked;
		return button;
	}

	/// <summary>In animate mode, a button keying the property at the playhead, coloured by whether it is keyed there.</summary>
	public static Button AddKeyButton(Panel row, IEditorType item, KeyframeProperty property)
	{
		var button = new Button(row, "K") { Dock = Dock.Right, Size = new(28, 0) };
		button.Thinking += _ =>
		{
			ModelEditor editor = ModelEditor.Active;
			button.Visible = editor.AnimationMode;
			KeyframeState state = editor.File.ActiveAnimation is { } animation && PoseKeys.Handles(property)
				? PoseKeys.State(animation, item, property, editor.File.Timeline.GetPlayhead()) : KeyframeState.NotKeyframed;
			button.BackgroundColor = state switch { KeyframeState.Keyframed => new(60, 160, 80), KeyframeState.PendingKeyframe => new(200, 150, 40), _ => new(48, 52, 62) };
		};
		button.OnButtonClick += (_, _) => ModelEditor.Active.File.PoseEdited(item, property);
		return button;
	}

	public static NumSlider AddNumSlider(Panel row, float value)
	{
		var slider = new NumSlider(row) { Dock = Dock.Fill, Size = new(48, 0) };
		slider.SetValueNoUpdate(value);
		return slider;
	}

	public static ColorSelector AddColorSelector(Panel row, Color color) => new(row, color) { Dock = Dock.Fill, Size = new(144, 0) };

	public static Button OperatorButton<TOp>(Panel buttons, string text, string? icon) where TOp : Operator, new()
	{
		var button = new Button(buttons, text) { Dock = Dock.Left, Size = new(110, 0) };
		button.OnButtonClick += (_, _) => StartOperator(new TOp());
		return button;
	}

	/// <summary>Starts a modal operator on the selection, or says why it can't start.</summary>
	public static void StartOperator(Operator op)
	{
		ModelEditor editor = ModelEditor.Active;
		if (!op.CanActivate(out string? reason))
		{
			EditorDialogs.ConfirmAction(op.Name, reason, false);
			return;
		}
		editor.File.ActiveOperator?.Deactivate(false);
		editor.File.ActiveOperator = op;
		op.Activate(Determine(editor.SelectedObjects));
	}

	public static void DeleteOperator(IEditorType item, Panel props, PreUIDeterminations determinations)
	{
		if (!item.CanDelete()) return;
		new Button(props, "Delete") { Dock = Dock.Right, Size = new(90, 0) }.OnButtonClick += (_, _) =>
		{
			foreach (IEditorType each in determinations.Selected.Where(x => x.CanDelete()))
				if (each.Remove() is { Succeeded: false, Reason: { } reason })
					EditorDialogs.ConfirmAction("Delete", reason, false);
		};
	}

	public static void RenameOperator(IEditorType item, Panel props, PreUIDeterminations determinations)
	{
		if (!item.CanRename()) return;
		new Button(props, "Rename") { Dock = Dock.Right, Size = new(90, 0) }.OnButtonClick += (_, _) => Rename(item);
	}

	private static void Rename(IEditorType item) =>
		EditorDialogs.TextInput($"Rename {item.SingleName}", $"Enter the new name for '{item.GetName()}'.", item.GetName(), true, name =>
		{
			if (item.Rename(name) is { Succeeded: false, Reason: var reason })
				EditorDialogs.ConfirmAction("Rename", reason ?? "The name wasn't accepted.", true, () => Rename(item));
		});

	public record NewItemAction(string Text, Action Action);

	/// <summary>A "New" button opening a menu of what can be created.</summary>
	public static void NewMenu(Panel buttons, List<NewItemAction> items)
	{
		var button = new Button(buttons, "New...") { Dock = Dock.Left, Size = new(90, 0) };
		button.OnButtonClick += (_, _) =>
		{
			var menu = new Menu(EngineCore.Level!.RootPanel);
			List<Nucleus.ModelEditor.UI.ViewMenuRow> rows = [.. items.Select(item => new Nucleus.ModelEditor.UI.ViewMenuRow(item.Text, null, null, false, item.Action))];
			rows.ForEach(menu.AddItem);
			Nucleus.ModelEditor.UI.ViewMenuRow.Open(menu, button.GetGlobalPosition() + new Vector2F(0, button.GetRenderBounds().H), false, rows);
		};
	}

	public static void NewSkinDialog(EditorFile file, EditorModel model)
		=> EditorDialogs.TextInput("New Skin", "Enter the name for the new skin.", "", true, name =>
		{
			var created = file.AddSkin(model, name);
			if (created.Failed)
				EditorDialogs.ConfirmAction("Skin creation error", created.Reason, true, () => NewSkinDialog(file, model));
			else
				ModelEditor.Active.SelectObject(created.Result);
		});

	public static void NewAnimationDialog(EditorFile file, AnimationsList list) => AnimationFolder.NewAnimationDialog(list.Model, "");
}
