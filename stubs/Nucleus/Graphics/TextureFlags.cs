/*
 * Stand-in for the engine: texture flags that the loaders set and the drawing code reads, and how
 * a texture wraps at its edges.
 */
namespace Nucleus.Common.Graphics;

[Flags]
public enum PublicTextureFlags
{
	None = 0,
	TextureFromLoader = 1,
	FlipY = 2,
	Flipped = 4,
	PublicRepeat = 8,
}

public enum TextureWrap
{
	Clamp,
	Repeat,
	Stretch,
}
