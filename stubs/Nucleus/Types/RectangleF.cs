/*
 * Stand-in for the engine: a float rectangle. TLRB also serves as a margin/padding value
 * (top, left, right, bottom kept in Y, X, W, H).
 */
namespace Nucleus.Types;

public struct RectangleF
{
	public float X;
	public float Y;
	public float W;
	public float H;

	public RectangleF(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }

	public static RectangleF Zero => default;

	public readonly Vector2F Pos => new(X, Y);
	public readonly Vector2F Size => new(W, H);

	public static RectangleF XYWH(float x, float y, float w, float h) => new(x, y, w, h);
	public static RectangleF FromPosAndSize(Vector2F pos, Vector2F size) => new(pos.X, pos.Y, size.X, size.Y);
	public static RectangleF TLRB(float all) => new(all, all, all, all);
	public static RectangleF TLRB(float top, float left, float right, float bottom) => new(left, top, right, bottom);

	public readonly float Top => Y;
	public readonly float Left => X;
	public readonly float Right => W;
	public readonly float Bottom => H;

	public readonly bool ContainsPoint(Vector2F point) => point.X >= X && point.Y >= Y && point.X <= X + W && point.Y <= Y + H;

	public override readonly string ToString() => $"[{X}, {Y}, {W}, {H}]";
}
