/*
 * Holds one atlas page: a CPU image, an optional GPU texture, the regions cut from it and its
 * header parameters. CheckSizing compares the two values of the "size" parameter with the loaded
 * image's dimensions. When they differ, it rescales every region in Regions by the ratio, so
 * regions must be added before it runs. Filter and wrap are fixed and can't be changed, and the
 * alpha mode is stored inverted in StraightAlpha.
 */
using System;
using System.Collections.Generic;
using Nucleus.Common.Graphics;
using Nucleus.Common.Models;
using Raylib_cs;

namespace CloneDash.Compatibility.MuseDash;

public class MDAtlasPage : IModelAtlasPage
{
	public string Name;
	public bool StraightAlpha;
	public Raylib.ImageRef Texture;
	public ITexture GpuTexture;
	public List<MDAtlasRegion> Regions = [];
	public ParametersReader Parameters = new([]);

	public void Dispose()
    {
        ((IDisposable) Texture).Dispose();
    }

    internal void CheckSizing()
    {
        var width = Parameters.Read<int>("size");
        var height = Parameters.Read<int>("size", 1);
        // Example: a declared size of 1024x1024 with a 2048x1024 image gives scaleX 2 and scaleY
        // 1.
        if (width != Texture.Width || height != Texture.Height)
        {
            var scaleX = (float) Texture.Width / width;
            var scaleY = (float) Texture.Height / height;
            foreach (var region in Regions)
                region.ApplyScale(scaleX, scaleY);
        }
    }

    public int GetRegionCount() => Regions.Count;

    /// <summary>
    /// An index outside the list returns null instead of throwing.
    /// </summary>
    public IModelAtlasRegion? GetRegion(int index) => index >= 0 && index < Regions.Count ? Regions[index] : null;

    public IModelAtlasRegion? GetRegionByName(ReadOnlySpan<char> name, int index = -1)
    {
        for (int i = 0, n = Regions.Count; i < n; i++)
            if (Regions[i].Name.AsSpan().SequenceEqual(name))
                return Regions[i];
        return null;
    }

    public ITexture? GetTexture() => GpuTexture;

    ReadOnlySpan<char> IModelAtlasPage.GetName() => Name.AsSpan();

    public bool SetName(ReadOnlySpan<char> name)
    {
        Name = new string(name);
        return true;
    }

    public void GetSize(out int w, out int h)
    {
        // Without a GPU texture both sizes come back as 0.
        w = (GpuTexture?.GetWidth()).GetValueOrDefault(0);
        h = (GpuTexture?.GetHeight()).GetValueOrDefault(0);
    }

    public ImageFormat GetFormat() => GpuTexture?.GetFormat() ?? ImageFormat.Undefined;

    public void GetFilter(out TextureFilter min, out TextureFilter max)
    {
        min = TextureFilter.Bilinear;
        max = TextureFilter.Bilinear;
    }

    public bool SetFilter(TextureFilter min, TextureFilter max) => false;

    public TextureWrap GetWrap() => TextureWrap.Stretch;

    public bool SetWrap(TextureWrap wrapmode) => false;

    /// <summary>
    /// A new page has StraightAlpha false, so it reports premultiplied alpha.
    /// </summary>
    public bool GetPreMultipliedAlpha() => !StraightAlpha;

    public bool SetPreMultipliedAlpha(bool pma)
    {
        StraightAlpha = !pma;
        return true;
    }

}
