/*
 * Stand-in for the engine: the plain widgets built on Element: panels, labels, buttons, images,
 * a flex row/column and a window title bar.
 */
using System.Numerics;
using Nucleus.Common.Graphics;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Types;

namespace Nucleus.UI
{
	public class Panel(Element? parent) : Element(parent)
	{
		public override void Paint(float width, float height)
		{
			base.Paint(width, height);
			if (BorderSize > 0)
			{
				Graphics2D.SetDrawColor(90, 95, 105);
				Graphics2D.DrawRectangleOutline(0, 0, width, height, BorderSize);
			}
		}
	}

	public class Label(Element? parent) : Element(parent)
	{
		public override void Paint(float width, float height)
		{
			Graphics2D.SetDrawColor(GetFgColor());
			Graphics2D.DrawText(new Vector2F(0, height / 2), Text, Font, TextSize, Anchor.Left);
		}
	}

	public class Button : Element
	{
		public Button(Element? parent) : base(parent) { }

		/// <summary>Raised when the button is released over itself.</summary>
		public event Action<Button, ButtonCode>? OnButtonClick;

		/// <summary>
		/// The colour adjusted while hovered or pressed: each adjustment is (hue shift, saturation
		/// factor, value factor, alpha factor).
		/// </summary>
		public static Color MixColorBasedOnMouseState(Button button, Color color, Vector4 hovered, Vector4 depressed)
		{
			Vector4? adjust = button.IsDepressed() ? depressed : button.IsHovered() ? hovered : null;
			if (adjust is not { } a)
				return color;
			System.Drawing.Color c = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
			float h = (c.GetHue() + a.X) % 360, s = Math.Clamp(c.GetSaturation() * a.Y, 0, 1), v = Math.Clamp(Math.Max(color.R, Math.Max(color.G, color.B)) / 255f * a.Z, 0, 1);
			float chroma = v * s, x = chroma * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - chroma;
			(float r, float g, float b) = (int)(h / 60) switch { 0 => (chroma, x, 0f), 1 => (x, chroma, 0f), 2 => (0f, chroma, x), 3 => (0f, x, chroma), 4 => (x, 0f, chroma), _ => (chroma, 0f, x) };
			return new Color((r + m) * 255, (g + m) * 255, (b + m) * 255, Math.Clamp(color.A * a.W, 0, 255));
		}

		public override void Paint(float width, float height)
		{
			Graphics2D.SetDrawColor(MixColorBasedOnMouseState(this, GetBgColor(), new(0, 1, 1.4f, 1), new(0, 1, 0.7f, 1)));
			Graphics2D.DrawRectangle(0, 0, width, height);
			Graphics2D.SetDrawColor(GetFgColor());
			Graphics2D.DrawText(new Vector2F(width / 2, height / 2), Text, Font, TextSize, Anchor.Center);
		}

		protected override bool MouseRelease(Element self, FrameState frameState, ButtonCode button)
		{
			if (!IsHovered())
				return false;
			OnButtonClick?.Invoke(this, button);
			return true;
		}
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
				new(Graphics2D.Offset.X + p.X, Graphics2D.Offset.Y + p.Y, width - 2 * p.X, height - 2 * p.Y), Vector2.Zero, 0, Raylib_cs.Color.White);
		}
	}

	public enum FlexChildrenResizingMode
	{
		ShareEqual,
		PreferProportions,
	}

	/// <summary>Lays its children in a row or column, sharing its length between them.</summary>
	public class FlexPanel(Element? parent) : Panel(parent)
	{
		public Axis Direction { get; set; } = Axis.Horizontal;
		public FlexChildrenResizingMode ChildrenResizingMode { get; set; }

		protected override void PerformLayout(float width, float height)
		{
			RectangleF pad = DockPadding;
			Element[] shown = [.. Children.Where(c => c.IsVisible())];
			if (shown.Length == 0)
				return;
			bool vertical = Direction == Axis.Vertical;
			float length = (vertical ? height - pad.Top - pad.Bottom : width - pad.Left - pad.Right) / shown.Length;
			for (int i = 0; i < shown.Length; i++)
			{
				shown[i].Position = vertical ? new(pad.Left, pad.Top + i * length) : new(pad.Left + i * length, pad.Top);
				shown[i].Size = vertical ? new(width - pad.Left - pad.Right, length) : new(length, height - pad.Top - pad.Bottom);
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
			Graphics2D.SetDrawColor(GetFgColor());
			Graphics2D.DrawText(new Vector2F(8, height / 2), Text, Font, TextSize, Anchor.Left);
		}
	}
}

namespace Nucleus.UI.Elements
{
	internal static class NamespaceMarker;
}
