/*
 * Stand-in for the engine: an image held in CPU memory (a Raylib image) before it is uploaded as a
 * texture. The default image is empty.
 */
namespace Nucleus.Common.Images;

public struct Image(Raylib_cs.Image handle)
{
	public Raylib_cs.Image Handle = handle;
}
