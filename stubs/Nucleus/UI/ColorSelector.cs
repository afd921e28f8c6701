/*
 * Stand-in for the engine: a colour edited as four 0-255 channel sliders.
 */
using Nucleus.Types;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.UI.Elements;

public delegate void ColorChangedFn(ColorSelector selector, ref Color color);

public class ColorSelector : FlexPanel
{
	private Color color;
	public event ColorChangedFn? OnColorChanged;

	public Color SelectedColor
	{
		get => color;
		set => color = value;
	}

	public ColorSelector(Element parent, Color initial) : base(parent)
	{
		color = initial;
		PaintBorderEnabled = false;
		byte[] channels = [initial.R, initial.G, initial.B, initial.A];
		for (int i = 0; i < 4; i++)
		{
			int channel = i;
			var slider = new NumSlider(this) { Dock = Dock.Left, Size = new(52, 0), Digits = 0, MinimumValue = 0, MaximumValue = 255, TextSize = 14 };
			slider.SetValueNoUpdate(channels[i]);
			slider.OnValueChanged += (_, _, v) =>
			{
				switch (channel)
				{
					case 0: color.R = (byte)v; break;
					case 1: color.G = (byte)v; break;
					case 2: color.B = (byte)v; break;
					default: color.A = (byte)v; break;
				}
				OnColorChanged?.Invoke(this, ref color);
			};
		}
	}
}
