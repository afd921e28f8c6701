/*
 * Stand-in for the engine: an element of the UI tree that a level owns. An element is laid out
 * by its parent (docked to an edge or filling the rest, or placed by position, anchor and origin),
 * painted at its own origin after its parent, and gets mouse input when it is the topmost visible
 * element under the cursor.
 */
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Engine;
using Nucleus.Types;

namespace Nucleus.UI;

public enum Dock
{
	None,
	Fill,
	Left,
	Right,
	Top,
	Bottom,
}

public partial class Element : IValidatable
{
	protected readonly List<Element> Children = [];
	private Element? parent;
	private bool visible = true;
	private bool removed;
	private bool paintBackground = true;
	private bool layoutValid;
	private Color bgColor = new(40, 44, 52, 255);
	private Color fgColor = new(235, 235, 235, 255);

	public Level Level { get; internal set; } = null!;

	public Vector2F Position { get; set; }
	public Vector2F Size { get; set; }
	public Dock Dock { get; set; }
	/// <summary>Space kept around the element when docked (TLRB).</summary>
	public RectangleF DockMargin { get; set; }
	/// <summary>Space kept inside the element around its docked children (TLRB).</summary>
	public RectangleF DockPadding { get; set; }
	/// <summary>Where in the parent an undocked element is placed.</summary>
	public Anchor Anchor { get; set; } = Anchor.TopLeft;
	/// <summary>Which point of the element sits at that place.</summary>
	public Anchor Origin { get; set; } = Anchor.TopLeft;
	/// <summary>Size is a fraction of the parent's size.</summary>
	public bool DynamicallySized { get; set; }
	public int BorderSize { get; set; } = 1;

	public string Text { get; set; } = "";
	public float TextSize { get; set; } = 16;
	public string Font { get; set; } = "Noto Sans";

	public Element(Element? parent)
	{
		if (parent != null)
			SetParent(parent);
	}

	public void SetParent(Element newParent)
	{
		parent?.Children.Remove(this);
		parent = newParent;
		newParent.Children.Add(this);
		Level = newParent.Level;
		newParent.InvalidateLayout();
	}

	public Element? GetParent() => parent;

	public bool IsValid() => !removed;

	public void Remove()
	{
		removed = true;
		parent?.Children.Remove(this);
		parent?.InvalidateLayout();
	}

	public void SetVisible(bool visible) => this.visible = visible;
	public bool IsVisible() => visible && !removed;

	public void SetPaintBackgroundEnabled(bool enabled) => paintBackground = enabled;
	/// <summary>Turns the border off (a size of 0) or back on (at least 1).</summary>
	public void SetPaintBorderEnabled(bool enabled) => BorderSize = enabled ? Math.Max(BorderSize, 1) : 0;
	public void SetBgColor(Color color) => bgColor = color;
	public Color GetBgColor() => bgColor;
	public Color GetFgColor() => fgColor;

	public void InvalidateLayout() => layoutValid = false;

	/// <summary>Centres the element in its parent.</summary>
	public void Center()
	{
		Anchor = Anchor.Center;
		Origin = Anchor.Center;
		Position = Vector2F.Zero;
	}

	/// <summary>Puts the element above its siblings.</summary>
	public void MoveToFront()
	{
		if (parent == null)
			return;
		parent.Children.Remove(this);
		parent.Children.Add(this);
	}

	/// <summary>Makes the element a popup over everything else in the level's UI.</summary>
	public void MakePopup()
	{
		Element root = this;
		while (root.parent != null)
			root = root.parent;
		if (parent != root)
			SetParent(root);
		MoveToFront();
	}

	/// <summary>The element's top-left corner in window coordinates.</summary>
	public Vector2F GetGlobalPosition() => (parent?.GetGlobalPosition() ?? Vector2F.Zero) + Position;

	public Vector2F GetMousePos() => UIInput.MousePosition - GetGlobalPosition();

	public bool IsHovered() => UIInput.Hovered == this;
	public bool IsDepressed() => UIInput.Depressed == this;

	/// <summary>The element that takes typed keys, if any.</summary>
	public Element? GetKeyboardFocusedElement() => UIInput.KeyboardFocus is { } focus && focus.IsValid() ? focus : null;

	public event Action<Element>? Thinking;

	protected virtual void OnThink() { }

	public virtual void Paint(float width, float height)
	{
		if (paintBackground)
			PaintBackground(width, height);
	}

	public virtual void PaintBackground(float width, float height)
	{
		Graphics2D.SetDrawColor(bgColor);
		Graphics2D.DrawRectangle(0, 0, width, height);
	}

	protected virtual bool MouseClick(FrameState frameState, ButtonCode button) => false;
	protected virtual bool MouseRelease(Element self, FrameState frameState, ButtonCode button) => false;

	internal bool DoMouseClick(FrameState frameState, ButtonCode button) => MouseClick(frameState, button);
	internal bool DoMouseRelease(FrameState frameState, ButtonCode button) => MouseRelease(this, frameState, button);

	/// <summary>
	/// Lays the children out in the element's own size: docked children take their edge in order,
	/// a Fill child takes what is left, the rest are placed by anchor and origin.
	/// </summary>
	protected virtual void PerformLayout(float width, float height)
	{
		RectangleF pad = DockPadding;
		float left = pad.Left, top = pad.Top, right = width - pad.Right, bottom = height - pad.Bottom;
		foreach (Element child in Children)
		{
			if (!child.IsVisible())
				continue;
			RectangleF m = child.DockMargin;
			switch (child.Dock)
			{
				case Dock.Top:
					child.Position = new(left + m.Left, top + m.Top);
					child.Size = new(right - left - m.Left - m.Right, child.Size.Y);
					top += child.Size.Y + m.Top + m.Bottom;
					break;
				case Dock.Bottom:
					child.Position = new(left + m.Left, bottom - m.Bottom - child.Size.Y);
					child.Size = new(right - left - m.Left - m.Right, child.Size.Y);
					bottom -= child.Size.Y + m.Top + m.Bottom;
					break;
				case Dock.Left:
					child.Position = new(left + m.Left, top + m.Top);
					child.Size = new(child.Size.X, bottom - top - m.Top - m.Bottom);
					left += child.Size.X + m.Left + m.Right;
					break;
				case Dock.Right:
					child.Position = new(right - m.Right - child.Size.X, top + m.Top);
					child.Size = new(child.Size.X, bottom - top - m.Top - m.Bottom);
					right -= child.Size.X + m.Left + m.Right;
					break;
			}
		}
		foreach (Element child in Children)
		{
			if (!child.IsVisible())
				continue;
			RectangleF m = child.DockMargin;
			if (child.Dock == Dock.Fill)
			{
				child.Position = new(left + m.Left, top + m.Top);
				child.Size = new(right - left - m.Left - m.Right, bottom - top - m.Top - m.Bottom);
			}
			else if (child.Dock == Dock.None && (child.DynamicallySized || child.Anchor != Anchor.TopLeft || child.Origin != Anchor.TopLeft))
				child.Place(width, height);
		}
	}

	private Vector2F placedOffset;

	/// <summary>Places an undocked element by its anchor and origin (and sizes it, when dynamically sized).</summary>
	private void Place(float parentWidth, float parentHeight)
	{
		if (DynamicallySized)
			Size = new(relativeSize.X * parentWidth, relativeSize.Y * parentHeight);
		Vector2F anchor = AnchorPoint(Anchor, new(parentWidth, parentHeight));
		Vector2F origin = AnchorPoint(Origin, Size);
		Position = Position - placedOffset;
		placedOffset = anchor - origin;
		Position += placedOffset;
	}

	private Vector2F relativeSizeStore;
	private Vector2F relativeSize => relativeSizeStore == Vector2F.Zero ? (relativeSizeStore = Size) : relativeSizeStore;

	private static Vector2F AnchorPoint(Anchor anchor, Vector2F size) => new(
		Graphics2D.Horizontal(anchor) switch { TextAlignment.Middle => size.X / 2, TextAlignment.Far => size.X, _ => 0 },
		Graphics2D.Vertical(anchor) switch { TextAlignment.Middle => size.Y / 2, TextAlignment.Far => size.Y, _ => 0 });

	internal void ThinkRecursive(FrameState frameState)
	{
		if (parent == null)
		{
			Size = new(frameState.WindowWidth, frameState.WindowHeight);
			UIInput.Route(this, frameState);
		}
		if (!layoutValid)
		{
			layoutValid = true;
			PerformLayout(Size.X, Size.Y);
		}
		OnThink();
		Thinking?.Invoke(this);
		foreach (Element child in Children.ToArray())
			child.ThinkRecursive(frameState);
	}

	internal void PaintRecursive()
	{
		if (!IsVisible())
			return;
		Vector2F old = Graphics2D.Offset;
		Graphics2D.Offset = GetGlobalPosition();
		if (parent != null)
			Paint(Size.X, Size.Y);
		Graphics2D.Offset = old;
		foreach (Element child in Children.ToArray())
			child.PaintRecursive();
	}

	/// <summary>The topmost visible element under a point, this one or a child.</summary>
	internal Element? HitTest(Vector2F point)
	{
		if (!IsVisible())
			return null;
		for (int i = Children.Count - 1; i >= 0; i--)
			if (Children[i].HitTest(point) is { } hit)
				return hit;
		return parent != null && RectangleF.FromPosAndSize(GetGlobalPosition(), Size).ContainsPoint(point) ? this : null;
	}
}

/// <summary>
/// The mouse's routing between frames: the hovered element, and the one pressed until release.
/// </summary>
internal static class UIInput
{
	private static readonly ButtonCode[] buttons = [ButtonCode.MouseLeft, ButtonCode.MouseRight, ButtonCode.MouseMiddle];

	public static Vector2F MousePosition;
	public static Element? Hovered;
	public static Element? Depressed;
	private static ButtonCode depressedButton;
	public static Element? KeyboardFocus;

	public static void Route(Element root, FrameState frameState)
	{
		MousePosition = frameState.Mouse.MousePos;
		Hovered = root.HitTest(MousePosition);
		foreach (ButtonCode button in buttons)
		{
			if (frameState.Mouse.Clicked(button) && Hovered != null)
			{
				Depressed = Hovered;
				depressedButton = button;
				Hovered.DoMouseClick(frameState, button);
			}
			else if (Depressed != null && button == depressedButton && !frameState.Mouse.Held(button))
			{
				Element released = Depressed;
				Depressed = null;
				released.DoMouseRelease(frameState, button);
			}
		}
	}
}
