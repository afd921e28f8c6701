/*
 * Stand-in for the engine: an image held in CPU memory (a Raylib image) before it is uploaded as a
 * texture. The default image is empty.
 */
namespace Nucleus.Common.Images;

public struct Image(Raylib_cs.Image handle)
{
	public Raylib_cs.Image Handle = handle;
	public readonly int Width => Handle.Width;
	public readonly int Height => Handle.Height;

	/// <summary>The pixels as RGBA in 0..1, row by row; the caller frees them with Marshal.FreeHGlobal.</summary>
	public static unsafe System.Numerics.Vector4* LoadImageDataNormalized(Image image)
	{
		int count = image.Width * image.Height;
		var result = (System.Numerics.Vector4*)System.Runtime.InteropServices.Marshal.AllocHGlobal(count * sizeof(System.Numerics.Vector4));
		Raylib_cs.Color* colors = Raylib_cs.Raylib.LoadImageColors(image.Handle);
		for (int i = 0; i < count; i++)
			result[i] = new System.Numerics.Vector4(colors[i].R, colors[i].G, colors[i].B, colors[i].A) / 255f;
		Raylib_cs.Raylib.UnloadImageColors(colors);
		return result;
	}
}
