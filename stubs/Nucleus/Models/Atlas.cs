/*
 * Stand-in for the engine's atlas packer: the settings an export packs its images with, and the
 * packer, which lays the PNG images of a model's region and mesh attachments on one page in
 * shelves (tallest first) and writes the page as a PNG with a JSON list of where each image is.
 * Blank or oversized images are left out, and images not found warned of.
 */
using BigGustave;
using Newtonsoft.Json;
using Nucleus.Common.Graphics;
using Nucleus.Common.Images;
using Nucleus.Models.Runtime;

namespace Nucleus.Models;

public class AtlasPackSettings
{
	public bool StripWhitespaceX = true, StripWhitespaceY = true, Rotation, Alias = true, IgnoreBlankImages;
	public int AlphaThreshold;
	public int PaddingX = 2, PaddingY = 2;
	public bool EdgePadding = true, DuplicatePadding, PremultiplyAlpha, Bleed = true;
	public int MinWidth = 16, MinHeight = 16, MaxWidth = 2048, MaxHeight = 2048;
	public bool PowerOfTwo = true, DivisibleBy4, Square;
	public TextureFilter FilterMin = TextureFilter.Bilinear, FilterMag = TextureFilter.Bilinear;
	public TextureWrap Wrap = TextureWrap.Clamp;
	public bool Fast;

	public AtlasPackSettings Clone() => (AtlasPackSettings)MemberwiseClone();
}

public class PackedAtlas
{
	public readonly List<string> Warnings = [];
	/// <summary>Each packed image by its path: its place on the page from the top left, and its size.</summary>
	public readonly Dictionary<string, int[]> Regions = [];
	public int Width, Height;

	public static PackedAtlas Pack(ModelData data, AtlasPackSettings settings, string imagePath)
	{
		PackedAtlas atlas = new();
		List<(string Path, Image Png)> images = [];
		var paths = data.Skins.SelectMany(s => s.Attachments.Values).Select(a => a switch { RegionAttachment r => r.Path, MeshAttachment m => m.Path, _ => null });
		foreach (string path in paths.OfType<string>().Distinct())
		{
			if (!File.Exists(path)) { atlas.Warnings.Add($"Image not found: {path}"); continue; }
			Image png = Image.LoadImage(path);
			if (settings.IgnoreBlankImages && Enumerable.Range(0, png.Width * png.Height).All(i => Pixel(png, i % png.Width, i / png.Width).A <= settings.AlphaThreshold))
				atlas.Warnings.Add($"Blank image left out: {path}");
			else if (png.Width + 2 * settings.PaddingX > settings.MaxWidth || png.Height + 2 * settings.PaddingY > settings.MaxHeight)
				atlas.Warnings.Add($"Image larger than the atlas's maximum size: {path}");
			else
			{
				images.Add((path, png));
				continue;
			}
			Image.UnloadImage(png);
		}
		if (images.Count == 0)
			return atlas;

		int x = settings.PaddingX, y = settings.PaddingY, shelf = 0, width = 0;
		foreach (var (path, png) in images.OrderByDescending(i => i.Png.Height))
		{
			if (x + png.Width + settings.PaddingX > settings.MaxWidth)
				(x, y, shelf) = (settings.PaddingX, y + shelf + settings.PaddingY, 0);
			if (y + png.Height + settings.PaddingY > settings.MaxHeight)
			{
				atlas.Warnings.Add($"No room left in the atlas for {path}");
				continue;
			}
			atlas.Regions[path] = [x, y, png.Width, png.Height];
			x += png.Width + settings.PaddingX;
			(shelf, width) = (Math.Max(shelf, png.Height), Math.Max(width, x));
		}
		atlas.Width = Size(width, settings.MinWidth);
		atlas.Height = Size(y + shelf + settings.PaddingY, settings.MinHeight);
		if (settings.Square)
			atlas.Width = atlas.Height = Math.Max(atlas.Width, atlas.Height);

		PngBuilder page = PngBuilder.Create(atlas.Width, atlas.Height, true);
		foreach (var (path, png) in images.Where(i => atlas.Regions.ContainsKey(i.Path)))
			for (int py = 0; py < png.Height; py++)
				for (int px = 0; px < png.Width; px++)
				{
					Pixel p = Pixel(png, px, py);
					if (settings.PremultiplyAlpha)
						p = new Pixel((byte)(p.R * p.A / 255), (byte)(p.G * p.A / 255), (byte)(p.B * p.A / 255), p.A, false);
					page.SetPixel(p, atlas.Regions[path][0] + px, atlas.Regions[path][1] + py);
				}
		File.WriteAllBytes(imagePath, page.Save());
		images.ForEach(i => Image.UnloadImage(i.Png));
		File.WriteAllText(Path.ChangeExtension(imagePath, ".atlas.json"), JsonConvert.SerializeObject(new { Image = Path.GetFileName(imagePath), atlas.Width, atlas.Height, atlas.Regions }, Formatting.Indented));
		return atlas;

		static unsafe Pixel Pixel(Image image, int x, int y)
		{
			byte* at = (byte*)image.Handle.Data + (y * image.Width + x) * 4;
			return new(at[0], at[1], at[2], at[3], false);
		}

		int Size(int used, int min)
		{
			int size = Math.Max(used, min);
			if (settings.PowerOfTwo)
				size = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)size);
			return settings.DivisibleBy4 ? (size + 3) / 4 * 4 : size;
		}
	}
}
