/*
 * Stand-in for the engine: the basic widgets on the element tree — panels, labels, buttons,
 * windows with a title bar, text boxes, checkboxes, number sliders, popup menus — and the bounded
 * stack the editor's history uses.
 */
using Nucleus.Common.Graphics;
using Nucleus.Common.Input;
using Nucleus.Core;
using Nucleus.Types;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.UI;

public class Panel : Element
{
	public int BorderSize { get; set; } = 1;

	public Panel(Element? parent, string? name = null) : base(parent)
	{
		ElementName = name;
		PaintBackgroundEnabled = true;
		PaintBorderEnabled = true;
	}
}

public class Label : Element
{
	public Label(Element parent, string text = "") : base(parent)
	{
		Text = text;
		TextAlignment = Anchor.CenterLeft;
		MouseInputEnabled = false;
	}

	public float GetRenderTextSize() => Graphics2D.GetTextSize(Text, Font, TextSize).X;
	public new ReadOnlySpan<char> Text { get => base.Text; set => base.Text = value.ToString(); }
	/// <summary>Space between the label's left/top edge and its text.</summary>
	public Vector2F TextPadding { get; private set; }
	public void SetTextPadding(Vector2F padding) => TextPadding = padding;

	public override void Paint(float width, float height)
	{
		if (TextPadding == Vector2F.Zero) { base.Paint(width, height); return; }
		Graphics2D.SetDrawColor(TextColor);
		Graphics2D.DrawText(TextPadding.X, height / 2 + TextPadding.Y, base.Text, Font, TextSize, TextAlignment);
	}
}

public class Button : Panel
{
	public event Action<Element, ButtonCode>? OnButtonClick;
	/// <summary>Whether the button sizes itself to its text.</summary>
	public bool AutoSize { get; set; }

	public Button(Element parent, string? text = null, string? name = null) : base(parent, name)
	{
		Text = text ?? "";
		BackgroundColor = new(48, 52, 62);
	}

	public new ReadOnlySpan<char> Text { get => base.Text; set { base.Text = value.ToString(); TextChanged(value); } }
	/// <summary>Called after the button's text is set.</summary>
	protected virtual void TextChanged(ReadOnlySpan<char> text) { }
	public new ReadOnlySpan<char> TooltipText { get => base.TooltipText; set => base.TooltipText = value.ToString(); }

	public void SetAutoSize(bool autoSize) => AutoSize = autoSize;
	public string FontName => Font;
	/// <summary>Space between the button's left/top edge and its text.</summary>
	public Vector2F TextPadding { get; private set; }
	public void SetTextPadding(Vector2F padding) => TextPadding = padding;

	public override void Paint(float width, float height)
	{
		if (TextPadding == Vector2F.Zero) { base.Paint(width, height); return; }
		Graphics2D.SetDrawColor(TextColor);
		Graphics2D.DrawText(TextPadding.X, height / 2 + TextPadding.Y, base.Text, Font, TextSize, Anchor.CenterLeft);
	}

	protected override void PerformLayout(float width, float height)
	{
		if (AutoSize) Size = new(Graphics2D.GetTextSize(base.Text, Font, TextSize).X + 16, Size.Y);
	}

	/// <summary>The colour as shown under the mouse: when hovered or pressed, turned by X degrees of hue
	/// and its saturation, value and alpha multiplied by Y, Z and W.</summary>
	public static Color MixColorBasedOnMouseState(Element element, Color normal, System.Numerics.Vector4 hovered, System.Numerics.Vector4 depressed)
	{
		if (!element.IsHovered() && !element.IsDepressed()) return normal;
		System.Numerics.Vector4 hsv = element.IsDepressed() ? depressed : hovered;
		float grey = (normal.R + normal.G + normal.B) / 3f;
		float Channel(byte c) => Math.Clamp((grey + (c - grey) * hsv.Y) * hsv.Z, 0, 255);
		Color scaled = new(Channel(normal.R), Channel(normal.G), Channel(normal.B), Math.Clamp(normal.A * hsv.W, 0, 255));
		return hsv.X == 0 ? scaled : scaled.Adjust(hsv.X);
	}

	public Color GetBgColor()
	{
		return BackgroundColor.Adjust(0, 0, IsDepressed() ? -0.1f : IsHovered() ? 0.1f : 0);
	}

	public override void PaintBackground(float width, float height)
	{
		if (!PaintBackgroundEnabled) return;
		Graphics2D.SetDrawColor(GetBgColor());
		Graphics2D.DrawRectangle(0, 0, width, height);
	}

	protected override void Clicked(FrameState state, ButtonCode button) => OnButtonClick?.Invoke(this, button);
}

public class Window : Panel
{
	public Element Titlebar { get; }
	private readonly Button close;
	public bool Resizable { get; set; }
	public ReadOnlySpan<char> Title { get => Titlebar.Text; set => Titlebar.Text = value.ToString(); }

	public Window(Element parent) : base(parent)
	{
		Size = new(400, 300);
		DockPadding = RectangleF.TLRB(4);
		Titlebar = new WindowTitlebar(this) { Dock = Dock.Top, Size = new(0, 28), TextAlignment = Anchor.CenterLeft };
		close = new Button(Titlebar, "x") { Dock = Dock.Right, Size = new(28, 28) };
		close.OnButtonClick += (_, _) => Remove();
		MakePopup();
	}

	/// <summary>The title bar holds no buttons but the close button.</summary>
	public void HideNonCloseButtons() { }

	private class WindowTitlebar(Window window) : Panel(window)
	{
		protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
		{
			window.Position += delta;
			return true;
		}
	}
}

public class Textbox : Panel
{
	/// <summary>(textbox, old text, new text)</summary>
	public event Action<Textbox, string, string>? OnTextChanged;
	public event Action<Textbox, string, string>? OnUserPressedEnter;

	public Textbox(Element parent) : base(parent)
	{
		KeyboardInputEnabled = true;
		TextAlignment = Anchor.CenterLeft;
		BackgroundColor = new(18, 20, 24);
	}

	private void SetText(string text)
	{
		string old = Text;
		Text = text;
		OnTextChanged?.Invoke(this, old, text);
	}

	protected override void TextInput(char c) => SetText(Text + c);

	protected override void KeyPressed(FrameState state, ButtonCode key)
	{
		if (key == ButtonCode.Backspace && Text.Length > 0)
			SetText(Text[..^1]);
		else if (key == ButtonCode.Enter)
			OnUserPressedEnter?.Invoke(this, Text, Text);
	}

	public override void PaintBorder(float width, float height)
	{
		BorderColor = IsKeyboardFocused() ? new(120, 160, 255) : new(70, 74, 84);
		base.PaintBorder(width, height);
	}
}

public class Checkbox : Button
{
	private bool isChecked;
	public event Action<Checkbox>? OnCheckedChanged;

	public Checkbox(Element parent) : base(parent) => Size = new(24, 24);

	public bool Checked
	{
		get => isChecked;
		set
		{
			if (isChecked == value) return;
			isChecked = value;
			OnCheckedChanged?.Invoke(this);
		}
	}

	/// <summary>The box shows the ConVar and sets it when toggled.</summary>
	public void BindToConVar(Commands.ConVar convar)
	{
		Checked = convar.GetBool();
		OnCheckedChanged += box => convar.SetValue(box.Checked ? 1 : 0);
	}

	protected override void Clicked(FrameState state, ButtonCode button)
	{
		Checked = !Checked;
		base.Clicked(state, button);
	}

	public override void Paint(float width, float height)
	{
		if (!Checked) return;
		Graphics2D.SetDrawColor(TextColor);
		Graphics2D.DrawRectangle(5, 5, width - 10, height - 10);
	}
}

/// <summary>A number edited by dragging sideways or by typing and pressing Enter.</summary>
public class NumSlider : Panel
{
	private double value;
	private string? typed;
	public double MinimumValue { get; set; } = double.MinValue;
	public double MaximumValue { get; set; } = double.MaxValue;
	public int Digits { get; set; } = 2;
	public string Prefix { get; set; } = "";
	public string Suffix { get; set; } = "";
	/// <summary>(slider, old value, new value)</summary>
	public event Action<NumSlider, double, double>? OnValueChanged;

	public NumSlider(Element parent) : base(parent)
	{
		KeyboardInputEnabled = true;
		BackgroundColor = new(18, 20, 24);
	}

	public double Value
	{
		get => value;
		set
		{
			double old = this.value;
			SetValueNoUpdate(value);
			if (old != this.value) OnValueChanged?.Invoke(this, old, this.value);
		}
	}

	public void SetValueNoUpdate(double value) => this.value = Math.Clamp(Math.Round(value, Digits), MinimumValue, MaximumValue);

	protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
	{
		Value += delta.X * Math.Pow(10, -Digits + 1) / 2;
		return true;
	}

	protected override void TextInput(char c) => typed = (typed ?? "") + c;

	protected override void KeyPressed(FrameState state, ButtonCode key)
	{
		if (key == ButtonCode.Backspace && typed is { Length: > 0 }) typed = typed[..^1];
		else if (key == ButtonCode.Enter)
		{
			if (double.TryParse(typed, System.Globalization.CultureInfo.InvariantCulture, out double v)) Value = v;
			typed = null;
		}
	}

	public override void Paint(float width, float height)
	{
		Graphics2D.SetDrawColor(TextColor);
		string text = IsKeyboardFocused() && typed != null ? typed + "|" : Prefix + value.ToString("F" + Digits) + Suffix;
		Graphics2D.DrawText(width / 2, height / 2, text, Font, TextSize, Anchor.Center);
	}
}

public interface IMenuItem
{
	void Construct(Menu menu);
	float Width(bool icons);
}

/// <summary>A popup list of items that closes when the mouse is pressed outside it.</summary>
public class Menu : Panel
{
	public float MinimumWidth { get; set; } = 140;

	public Menu(Element parent) : base(parent) => Visible = false;

	public void AddItem(IMenuItem item) => item.Construct(this);

	public void AddSeparator() => new Element(this) { Dock = Dock.Top, Size = new(0, 6), MouseInputEnabled = false };

	public void Open(Vector2F at, bool popup)
	{
		float height = Children.Sum(x => x.Size.Y) + DockPadding.Y + DockPadding.H;
		Dock = Dock.None;
		if (popup) MakePopup();
		Position = at;
		Size = new(MinimumWidth, height);
		Visible = true;
	}

	public void Close() => Remove();
}

/// <summary>A stack that forgets its oldest entries beyond a capacity.</summary>
public class MaxStack<T>(int capacity)
{
	private readonly LinkedList<T> items = new();
	public int Count => items.Count;

	public void Push(T item)
	{
		items.AddLast(item);
		if (items.Count > capacity) items.RemoveFirst();
	}

	public T Pop()
	{
		T item = items.Last!.Value;
		items.RemoveLast();
		return item;
	}

	public T Peek() => items.Last!.Value;
	public void Clear() => items.Clear();
}

public enum ImageOrientation
{
	OriginalSize,
	Center,
	Cover,
}

public class Image(Element? parent) : Element(parent)
{
	public ITexture? Texture { get; set; }
	public ImageOrientation ImageOrientation { get; set; }
	public Vector2F ImagePadding { get; set; }

	public override void Paint(float width, float height)
	{
		if (Texture is not Common.Graphics.Texture { } texture || !texture.IsValid())
			return;
		Vector2F p = ImagePadding;
		Raylib_cs.Raylib.DrawTexturePro(texture.Handle, new(0, 0, texture.GetWidth(), texture.GetHeight()),
			new(Graphics2D.Offset.X + p.X, Graphics2D.Offset.Y + p.Y, width - 2 * p.X, height - 2 * p.Y), System.Numerics.Vector2.Zero, 0, Raylib_cs.Color.White);
	}
}

public enum FlexChildrenResizingMode
{
	ShareEqual,
	PreferProportions,
}

/// <summary>Lays its children in a row or column inside its padding, sharing its length equally or
/// in proportion to their sizes; each child's DockMargin insets it in its cell.</summary>
public class FlexPanel(Element? parent) : Panel(parent)
{
	public Axis Direction { get; set; } = Axis.Horizontal;
	public FlexChildrenResizingMode ChildrenResizingMode { get; set; }

	protected override void PerformLayout(float width, float height)
	{
		RectangleF pad = DockPadding;
		Element[] shown = [.. Children.Where(c => c.Visible)];
		if (shown.Length == 0)
			return;
		bool vertical = Direction == Axis.Vertical;
		float length = vertical ? height - pad.Top - pad.Bottom : width - pad.Left - pad.Right;
		float across = vertical ? width - pad.Left - pad.Right : height - pad.Top - pad.Bottom;
		float total = shown.Sum(c => vertical ? c.Size.Y : c.Size.X), at = 0;
		foreach (Element cell in shown)
		{
			float share = ChildrenResizingMode == FlexChildrenResizingMode.PreferProportions && total > 0
				? length * (vertical ? cell.Size.Y : cell.Size.X) / total : length / shown.Length;
			RectangleF m = cell.DockMargin;
			cell.Dock = Dock.None;
			cell.Position = vertical ? new(pad.Left + m.X, pad.Top + at + m.Y) : new(pad.Left + at + m.X, pad.Top + m.Y);
			cell.Size = vertical ? new(across - m.X - m.W, share - m.Y - m.H) : new(share - m.X - m.W, across - m.Y - m.H);
			at += share;
		}
	}
}

/// <summary>A window's title bar with minimize, maximize and close buttons.</summary>
public class Titlebar : Panel
{
	public Button MinimizeButton { get; }
	public Button MaximizeButton { get; }
	public Button CloseButton { get; }

	public Titlebar(Element? parent) : base(parent)
	{
		Size = new(Size.X, 28);
		CloseButton = new Button(this) { Dock = Dock.Right, Size = new(28, 28), Text = "X" };
		MaximizeButton = new Button(this) { Dock = Dock.Right, Size = new(28, 28), Text = "+" };
		MinimizeButton = new Button(this) { Dock = Dock.Right, Size = new(28, 28), Text = "_" };
	}

	public void SetText(string text) => Text = text;

	public override void Paint(float width, float height)
	{
		base.Paint(width, height);
		Graphics2D.SetDrawColor(TextColor);
		Graphics2D.DrawText(new Vector2F(8, height / 2), Text, Font, TextSize, Anchor.Left);
	}
}

/// <summary>A checkbox drawn as a button with its text, lit while checked.</summary>
public class CheckboxButton(Element parent) : Checkbox(parent)
{
	public override void PaintBackground(float width, float height)
	{
		Graphics2D.SetDrawColor(Checked ? new Color(60, 100, 150) : GetBgColor());
		Graphics2D.DrawRectangle(0, 0, width, height);
	}

	public override void Paint(float width, float height)
	{
		Graphics2D.SetDrawColor(TextColor);
		Graphics2D.DrawText(width / 2, height / 2, Text, Font, TextSize, Anchor.Center);
	}
}
