/*
 * Stand-in for the engine: a form, a stack of rows each with a caption on the left and its
 * controls filling the rest, and section headings between them.
 */
using Nucleus.Types;

namespace Nucleus.UI;

public class Form : Panel
{
	public const float ROW_HEIGHT = 32, LABEL_WIDTH = 180;
	public float RowGap { get; set; }
	/// <summary>Space before a row's caption.</summary>
	public float LabelPadding { get; set; } = 8;

	public Form(Element parent) : base(parent)
	{
		SetPaintBackgroundEnabled(false);
		SetPaintBorderEnabled(false);
	}

	/// <summary>A row; with no label its content spans the whole row.</summary>
	public FormRow AddRow(string? label = null, double? labelPadding = null) => new(this, label, labelPadding ?? LabelPadding);

	/// <summary>A row holding one control that fills its content.</summary>
	public T Add<T>(string? label, Func<Element, T> create, double? labelPadding = null) where T : Element
	{
		T control = create(AddRow(label, labelPadding).Content);
		control.Dock = Dock.Fill;
		return control;
	}

	/// <summary>Docked to the top, the form is as tall as its visible rows.</summary>
	protected override void PerformLayout(float width, float height)
	{
		if (Dock != Dock.Top) return;
		float content = DockPadding.Y + DockPadding.H;
		foreach (Element child in Children)
			if (child.Visible && child.Dock == Dock.Top) content += child.Size.Y + child.DockMargin.Y + child.DockMargin.H;
		Size = new(Size.X, content);
	}

	public void AddSection(string title)
		=> new Label(this, title) { Dock = Dock.Top, Size = new(0, ROW_HEIGHT), DockMargin = RectangleF.TLRB(0, 0, 0, RowGap) };
}

public class FormRow : Panel
{
	public Element Content { get; }

	public FormRow(Form form, string? label, double labelPadding) : base(form)
	{
		Dock = Dock.Top;
		Size = new(0, Form.ROW_HEIGHT);
		DockMargin = RectangleF.TLRB(0, 0, 0, form.RowGap);
		SetPaintBackgroundEnabled(false);
		SetPaintBorderEnabled(false);
		if (label != null)
			new Label(this, label) { Dock = Dock.Left, Size = new(Form.LABEL_WIDTH, 0), DockMargin = RectangleF.TLRB(0, (float)labelPadding, 0, 0) };
		Content = new Panel(this) { Dock = Dock.Fill };
		Content.SetPaintBackgroundEnabled(false);
		Content.SetPaintBorderEnabled(false);
	}
}
