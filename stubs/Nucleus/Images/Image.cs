/*
 * Stand-in for the engine: an image held in CPU memory (a Raylib image) before it is uploaded as a
 * texture. The default image is empty. PNG files are decoded in managed code (BigGustave), so an
 * image can be read without a window or the native library.
 */
namespace Nucleus.Common.Images;

public struct Image(Raylib_cs.Image handle)
{
	public Raylib_cs.Image Handle = handle;
	public readonly int Width => Handle.Width;
	public readonly int Height => Handle.Height;

	/// <summary>Reads a PNG file as RGBA bytes; free it with <see cref="UnloadImage"/>.</summary>
	public static unsafe Image LoadImage(string path)
	{
		byte[] bytes = File.ReadAllBytes(path);
		BigGustave.Png png = BigGustave.Png.Open(bytes);
		Dictionary<(byte, byte, byte), byte> paletteAlpha = PaletteAlpha(bytes);
		byte* data = (byte*)System.Runtime.InteropServices.Marshal.AllocHGlobal(png.Width * png.Height * 4);
		for (int y = 0; y < png.Height; y++)
			for (int x = 0; x < png.Width; x++)
			{
				BigGustave.Pixel p = png.GetPixel(x, y);
				byte* at = data + (y * png.Width + x) * 4;
				(at[0], at[1], at[2], at[3]) = (p.R, p.G, p.B, paletteAlpha.GetValueOrDefault((p.R, p.G, p.B), p.A));
			}
		return new(new Raylib_cs.Image { Data = data, Width = png.Width, Height = png.Height, Mipmaps = 1, Format = Raylib_cs.PixelFormat.UncompressedR8G8B8A8 });
	}

	/// <summary>
	/// A palette image's colours with the alpha its tRNS chunk gives them, which the decoder leaves
	/// out; a colour the palette holds with two alphas can't be told apart by colour and is left out.
	/// </summary>
	private static Dictionary<(byte, byte, byte), byte> PaletteAlpha(byte[] png)
	{
		byte[] palette = [], transparency = [];
		for (int at = 8; at + 8 <= png.Length; )
		{
			int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
			string type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
			if (type == "PLTE") palette = png[(at + 8)..(at + 8 + length)];
			if (type == "tRNS") transparency = png[(at + 8)..(at + 8 + length)];
			at += length + 12;
		}
		if (transparency.Length == 0) return [];
		var entries = Enumerable.Range(0, palette.Length / 3).Select(i => ((palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2]), i < transparency.Length ? transparency[i] : (byte)255));
		return entries.GroupBy(e => e.Item1).Where(g => g.Select(e => e.Item2).Distinct().Count() == 1).ToDictionary(g => g.Key, g => g.First().Item2);
	}

	public static unsafe void UnloadImage(Image image) => System.Runtime.InteropServices.Marshal.FreeHGlobal((nint)image.Handle.Data);

	/// <summary>The pixels as RGBA in 0..1, row by row; the caller frees them with Marshal.FreeHGlobal.</summary>
	public static unsafe System.Numerics.Vector4* LoadImageDataNormalized(Image image)
	{
		int count = image.Width * image.Height;
		var result = (System.Numerics.Vector4*)System.Runtime.InteropServices.Marshal.AllocHGlobal(count * sizeof(System.Numerics.Vector4));
		if (image.Handle.Format == Raylib_cs.PixelFormat.UncompressedR8G8B8A8)
		{
			byte* bytes = (byte*)image.Handle.Data;
			for (int i = 0; i < count; i++)
				result[i] = new System.Numerics.Vector4(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]) / 255f;
			return result;
		}
		Raylib_cs.Color* colors = Raylib_cs.Raylib.LoadImageColors(image.Handle);
		for (int i = 0; i < count; i++)
			result[i] = new System.Numerics.Vector4(colors[i].R, colors[i].G, colors[i].B, colors[i].A) / 255f;
		Raylib_cs.Raylib.UnloadImageColors(colors);
		return result;
	}
}
