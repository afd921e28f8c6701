/*
 * Stand-in for the engine: an element of the UI tree that a level owns. Each frame the root lays
 * the tree out (docked children take their edge of the parent in order, Fill takes the rest,
 * undocked ones are placed by anchor and origin), routes the mouse to the topmost element under it and keys to
 * the focused one, runs OnThink, and paints parents before children, each in its own coordinates.
 */
using Nucleus.Common.Input;
using Nucleus.Core;
using Nucleus.Engine;
using Nucleus.Types;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.UI;

public enum Dock { None, Fill, Left, Right, Top, Bottom }

public partial class Element
{
	protected readonly List<Element> Children = [];
	private Element? parent;

	public Level Level { get; internal set; } = null!;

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
		SetLevel(newParent.Level);
	}

	private void SetLevel(Level level)
	{
		Level = level;
		foreach (Element child in Children)
			child.SetLevel(level);
	}

	public Element? GetParent() => parent;
	public ChildSnapshot GetChildren() => new([.. Children]);
	public string? ElementName { get; set; }

	/// <summary>A copy of the children, safe to walk while the tree changes.</summary>
	public readonly struct ChildSnapshot(Element[] children) : IDisposable
	{
		public IEnumerator<Element> GetEnumerator() => ((IEnumerable<Element>)children).GetEnumerator();
		public int Length => children.Length;
		public Element this[int index] => children[index];
		public void Dispose() { }
	}
	public void ClearChildren()
	{
		foreach (Element child in Children.ToArray())
			child.Remove();
	}

	public Vector2F Position { get; set; }
	public Vector2F Size { get; set; } = new(64, 24);
	public Dock Dock { get; set; }
	/// <summary>Space around the element (TLRB: X left, Y top, W right, H bottom).</summary>
	public RectangleF DockMargin { get; set; }
	/// <summary>Space inside the element kept free of docked children.</summary>
	public RectangleF DockPadding { get; set; }
	public bool Visible { get; set; } = true;
	public bool Clipping { get; set; }
	/// <summary>The element's place on the screen, set by the last layout.</summary>
	public RectangleF RenderBounds { get; private set; }

	public string Text { get; set; } = "";
	public float TextSize { get; set; } = 18;
	public string Font { get; set; } = "Noto Sans";
	public Anchor TextAlignment { get; set; } = Anchor.Center;
	public Color TextColor { get; set; } = new(235, 235, 235);
	public Color BackgroundColor { get; set; } = new(30, 32, 38);
	public Color BorderColor { get; set; } = new(70, 74, 84);
	public string? TooltipText { get; set; }
	public bool PaintBackgroundEnabled { get; set; }
	public bool PaintBorderEnabled { get; set; }
	public bool MouseInputEnabled { get; set; } = true;
	public bool KeyboardInputEnabled { get; set; }
	public bool IsRemoved { get; private set; }

	public event Action<Element>? Thinking;
	public event Action<Element>? Removed;

	/// <summary>The root of the tree, which the editor's views ask for input events and bounds.</summary>
	public Element UI
	{
		get
		{
			Element root = this;
			while (root.parent != null) root = root.parent;
			return root;
		}
	}
	public UIInput Input => ui.Input;
	public void SetPassthru(bool passthru) => MouseInputEnabled = !passthru;

	public bool IsVisible() => Visible && (parent?.IsVisible() ?? true);
	public void SetVisible(bool visible) => Visible = visible;
	public void SetBgColor(Color color) => BackgroundColor = color;
	public void SetPaintBackgroundEnabled(bool enabled) => PaintBackgroundEnabled = enabled;
	public void SetPaintBorderEnabled(bool enabled) => PaintBorderEnabled = enabled;
	public void SetMouseInputEnabled(bool enabled) => MouseInputEnabled = enabled;
	public void SetTextAlignment(Anchor anchor) => TextAlignment = anchor;
	public void SetTooltipText(string text) => TooltipText = text;
	/// <summary>The tree is laid out every frame, so there is nothing to mark.</summary>
	public void InvalidateLayout() { }

	public Vector2F GetGlobalPosition() => RenderBounds.Pos;
	public RectangleF GetRenderBounds() => RenderBounds;
	/// <summary>The mouse in the element's own coordinates.</summary>
	public Vector2F GetMousePos() => ui.Mouse - RenderBounds.Pos;
	public bool IsHovered() => ui.Hovered == this;
	public bool IsDepressed() => ui.Depressed == this;
	public bool IsKeyboardFocused() => ui.Focused == this;
	public void RequestFocus() => ui.Focused = this;
	public Element? GetKeyboardFocusedElement() => ui.Focused;

	/// <summary>Detaches the element; it and its children stop thinking and painting.</summary>
	public void Remove()
	{
		if (IsRemoved) return;
		IsRemoved = true;
		foreach (Element child in Children.ToArray())
			child.Remove();
		OnRemoval();
		Removed?.Invoke(this);
		parent?.Children.Remove(this);
		if (ui.Focused == this) ui.Focused = null;
		if (ui.Depressed == this) ui.Depressed = null;
		if (ui.Hovered == this) ui.Hovered = null;
	}

	public void MoveToFront()
	{
		if (parent == null) return;
		parent.Children.Remove(this);
		parent.Children.Add(this);
	}

	/// <summary>Puts the element on top of everything, under the root.</summary>
	public void MakePopup()
	{
		Element root = this;
		while (root.parent != null) root = root.parent;
		if (parent != root) SetParent(root);
		MoveToFront();
	}

	public void Center()
	{
		Vector2F area = parent?.RenderBounds.Size is { X: > 0 } s ? s : new(EngineCore.GetWindowWidth(), EngineCore.GetWindowHeight());
		Dock = Dock.None;
		Position = (area - Size) / 2;
	}

	protected virtual void OnThink() { }
	protected virtual void OnRemoval() { }
	protected virtual void PerformLayout(float width, float height) { }
	public virtual void PaintBackground(float width, float height)
	{
		if (!PaintBackgroundEnabled) return;
		Graphics2D.SetDrawColor(BackgroundColor);
		Graphics2D.DrawRectangle(0, 0, width, height);
	}
	public virtual void Paint(float width, float height)
	{
		if (Text.Length == 0) return;
		Graphics2D.SetDrawColor(TextColor);
		int column = (int)TextAlignment % 3, row = (int)TextAlignment / 3;
		Graphics2D.DrawText(width * column / 2 + (1 - column) * 4, height * row / 2, Text, Font, TextSize, TextAlignment);
	}
	public virtual void PaintBorder(float width, float height)
	{
		if (!PaintBorderEnabled) return;
		Graphics2D.SetDrawColor(BorderColor);
		Graphics2D.DrawRectangleOutline(0, 0, width, height);
	}

	protected virtual bool MouseClick(FrameState state, ButtonCode button) => false;
	protected virtual bool MouseRelease(Element self, FrameState state, ButtonCode button) => false;
	protected virtual bool MouseDrag(Element self, FrameState state, Vector2F delta) => false;
	protected virtual bool MouseScroll(Element self, FrameState state, Vector2F delta) => false;
	protected virtual void KeyPressed(FrameState state, ButtonCode key) { }
	protected virtual void TextInput(char c) { }
	/// <summary>A press and release of a mouse button over the element.</summary>
	protected virtual void Clicked(FrameState state, ButtonCode button) { }

	private void Layout(RectangleF bounds)
	{
		RenderBounds = bounds;
		PerformLayout(bounds.W, bounds.H);
		RectangleF pad = DockPadding;
		RectangleF inner = new(bounds.X + pad.X, bounds.Y + pad.Y, bounds.W - pad.X - pad.W, bounds.H - pad.Y - pad.H);
		foreach (Element child in Children.ToArray())
		{
			if (!child.Visible || child.Dock is Dock.None or Dock.Fill) continue;
			RectangleF m = child.DockMargin;
			Vector2F size = child.Size;
			RectangleF at = child.Dock switch
			{
				Dock.Left => new(inner.X + m.X, inner.Y + m.Y, size.X, inner.H - m.Y - m.H),
				Dock.Right => new(inner.X + inner.W - m.W - size.X, inner.Y + m.Y, size.X, inner.H - m.Y - m.H),
				Dock.Top => new(inner.X + m.X, inner.Y + m.Y, inner.W - m.X - m.W, size.Y),
				_ => new(inner.X + m.X, inner.Y + inner.H - m.H - size.Y, inner.W - m.X - m.W, size.Y),
			};
			float taken = child.Dock is Dock.Left or Dock.Right ? size.X + m.X + m.W : size.Y + m.Y + m.H;
			inner = child.Dock switch
			{
				Dock.Left => new(inner.X + taken, inner.Y, inner.W - taken, inner.H),
				Dock.Right => new(inner.X, inner.Y, inner.W - taken, inner.H),
				Dock.Top => new(inner.X, inner.Y + taken, inner.W, inner.H - taken),
				_ => new(inner.X, inner.Y, inner.W, inner.H - taken),
			};
			child.Layout(at);
		}
		foreach (Element child in Children.ToArray())
		{
			if (!child.Visible) continue;
			if (child.Dock == Dock.Fill)
			{
				RectangleF m = child.DockMargin;
				child.Layout(new(inner.X + m.X, inner.Y + m.Y, inner.W - m.X - m.W, inner.H - m.Y - m.H));
			}
			else if (child.Dock == Dock.None)
				child.Layout(child.Placed(bounds));
		}
	}

	/// <summary>The topmost element under a point, children before their parent.</summary>
	private Element? HitTest(Vector2F point)
	{
		if (!Visible || IsRemoved) return null;
		bool inside = RenderBounds.ContainsPoint(point);
		if (Clipping && !inside) return null;
		for (int i = Children.Count - 1; i >= 0; i--)
			if (Children[i].HitTest(point) is { } hit)
				return hit;
		return inside && MouseInputEnabled ? mouseTarget ?? this : null;
	}

	private Element? mouseTarget;
	/// <summary>Hovers and clicks on this element go to the target instead.</summary>
	public void PassMouseTo(Element target) => (mouseTarget, MouseInputEnabled) = (target, true);

	private static readonly ButtonCode[] mouseButtons = [ButtonCode.MouseLeft, ButtonCode.MouseRight, ButtonCode.MouseMiddle];

	/// <summary>Per-tree input state: one UI runs at a time.</summary>
	private static class ui
	{
		public static Element? Hovered, Depressed, Focused;
		public static ButtonCode DepressedButton;
		public static Vector2F Mouse;
		public static readonly UIInput Input = new();
	}

	/// <summary>Lays out the tree from the root, routes the frame's input, then runs OnThink.</summary>
	internal void ThinkRecursive(FrameState frameState)
	{
		if (parent == null)
		{
			Layout(new(0, 0, frameState.WindowWidth > 0 ? frameState.WindowWidth : EngineCore.GetWindowWidth(), frameState.WindowHeight > 0 ? frameState.WindowHeight : EngineCore.GetWindowHeight()));
			RouteInput(frameState);
		}
		OnThink();
		Thinking?.Invoke(this);
		foreach (Element child in Children.ToArray())
			if (!child.IsRemoved)
				child.ThinkRecursive(frameState);
	}

	private void RouteInput(FrameState state)
	{
		ui.Mouse = state.Mouse.MousePos;
		Element? hit = HitTest(ui.Mouse);
		ui.Hovered = hit == this ? null : hit;
		foreach (ButtonCode button in mouseButtons)
		{
			if (!state.Mouse.Clicked(button)) continue;
			foreach (Menu menu in Children.OfType<Menu>().Where(m => m.Visible && !m.RenderBounds.ContainsPoint(ui.Mouse)).ToArray())
				menu.Close();
			if (ui.Hovered is not { IsRemoved: false } target) continue;
			ui.Depressed = target;
			ui.DepressedButton = button;
			ui.Focused = target.KeyboardInputEnabled ? target : null;
			ui.Input.Click(target);
			for (Element? e = target; e != null && e != this; e = e.parent)
				if (e.MouseClick(state, button)) break;
		}
		if (ui.Depressed is { } held)
		{
			if (!state.Mouse.Held(ui.DepressedButton))
			{
				held.MouseRelease(held, state, ui.DepressedButton);
				if (ui.Hovered == held) held.Clicked(state, ui.DepressedButton);
				ui.Depressed = null;
			}
			else if (state.Mouse.MouseDelta != Vector2F.Zero)
				held.MouseDrag(held, state, state.Mouse.MouseDelta);
		}
		if (state.Mouse.Scroll != Vector2F.Zero)
			for (Element? e = ui.Hovered; e != null && e != this; e = e.parent)
				if (e.MouseScroll(e, state, state.Mouse.Scroll)) break;
		if (ui.Focused is { IsRemoved: false } focused)
		{
			foreach (ButtonCode key in state.Keyboard.Pressed ?? [])
				focused.KeyPressed(state, key);
			foreach (char c in state.Keyboard.Typed ?? [])
				focused.TextInput(c);
		}
	}

	internal void PaintRecursive()
	{
		if (!Visible || IsRemoved) return;
		RectangleF b = RenderBounds;
		Graphics2D.Offset = b.Pos;
		if (Clipping) Graphics2D.ScissorRect(new(0, 0, b.W, b.H));
		PaintBackground(b.W, b.H);
		Paint(b.W, b.H);
		foreach (Element child in Children.ToArray())
			child.PaintRecursive();
		if (Clipping) Graphics2D.ScissorReset();
		Graphics2D.Offset = b.Pos;
		PaintBorder(b.W, b.H);
	}
}

/// <summary>Tree-wide input events.</summary>
public class UIInput
{
	/// <summary>Raised with the element under the mouse when a button is pressed.</summary>
	public event Action<Element>? OnClick;
	internal void Click(Element element) => OnClick?.Invoke(element);
}
