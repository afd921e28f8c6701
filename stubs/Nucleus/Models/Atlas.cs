/*
 * Stand-in for the engine's atlas packer: the settings an export packs its region images with,
 * and the result a writer keeps of its last pack.
 */
using Nucleus.Common.Graphics;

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
}
