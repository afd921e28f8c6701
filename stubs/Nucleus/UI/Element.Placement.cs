/*
 * Stand-in for the engine: where an undocked element sits in its parent (an anchor point of the
 * parent, the element's own origin point, and a size that may be a fraction of the parent's),
 * and whether it is still usable.
 */
using Nucleus.Types;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.UI;

public partial class Element : IValidatable
{
	public Anchor Anchor { get; set; } = Anchor.TopLeft;
	public Anchor Origin { get; set; } = Anchor.TopLeft;
	/// <summary>Size is a fraction of the parent's size.</summary>
	public bool DynamicallySized { get; set; }

	public bool IsValid() => !IsRemoved;
	public Color GetFgColor() => TextColor;

	/// <summary>Position is taken from the parent's anchor point to the element's origin point.</summary>
	private RectangleF Placed(RectangleF bounds)
	{
		Vector2F size = DynamicallySized ? Size * bounds.Size : Size;
		Vector2F at = Point(Anchor, bounds.Size) + Position - Point(Origin, size);
		return new(bounds.X + at.X, bounds.Y + at.Y, size.X, size.Y);
	}

	private static Vector2F Point(Anchor anchor, Vector2F size) => new(size.X * ((int)anchor % 3) / 2, size.Y * ((int)anchor / 3) / 2);
}
