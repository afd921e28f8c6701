/*
 * Describes a named rectangle on an MDAtlasPage whose geometry is read on demand from its
 * parameters. "xy", "size", "orig" and "offset" each hold two values, and "rotate" holds true,
 * false or a degree count. ApplyScale stores rescaled copies in nullable fields, and these then
 * take precedence over the raw parameters. The setters for bounds, offsets and rotation return
 * false, and the region reports index -1.
 */
using System;
using Nucleus.Common.Graphics;
using Nucleus.Common.Models;

namespace CloneDash.Compatibility.MuseDash;

public class MDAtlasRegion : IModelAtlasRegion
{
    public string Name;
    public MDAtlasPage Page;
    public ParametersReader Parameters = new([]);

    /// <summary>
    /// "true" maps to 90 and "false" to 0, and any other text goes to int.Parse, which throws if it
    /// isn't a number.
    /// </summary>
    public int Degrees
    {
        get
        {
            var rotate = Parameters.Read<string>("rotate");
            return rotate switch
            {
                "true" => 90,
                "false" => 0,
                _ => int.Parse(rotate),
            };
        }
    }
    /// <summary>
    /// Each property prefers its scaled override. Until ApplyScale runs, every override is null and
    /// the raw parameter is returned.
    /// </summary>
    public int X => _x ?? Parameters.Read<int>("xy");
    public int Y => _y ?? Parameters.Read<int>("xy", 1);
    public int Width => _width ?? Parameters.Read<int>("size");
    public int Height => _height ?? Parameters.Read<int>("size", 1);
    public int OriginalWidth => _origW ?? Parameters.Read<int>("orig");
    public int OriginalHeight => _origH ?? Parameters.Read<int>("orig", 1);
    public int OffsetX => _offsetX ?? Parameters.Read<int>("offset");
    public int OffsetY => _offsetY ?? Parameters.Read<int>("offset", 1);

    private int? _x, _y, _width, _height;
    private int? _origW, _origH;
    private int? _offsetX, _offsetY;
    /// <summary>
    /// Always scales from the raw parameters and not from earlier overrides, so calling it again
    /// replaces the scaling instead of compounding it.
    /// </summary>
    internal void ApplyScale(float scaleX, float scaleY)
    {
        _x = (int) MathF.Round(Parameters.Read<int>("xy") * scaleX);
        _y = (int) MathF.Round(Parameters.Read<int>("xy", 1) * scaleY);
        var rotate = Degrees % 180 == 90;
        // For a region turned a quarter, the stored size runs across the page axes, so width pairs
        // with scaleY and height with scaleX. For example, size 100x40 with scaleX 2 and scaleY 1
        // gives width 100 and height 80.
        if (rotate)
        {
            _width = (int) MathF.Round(Parameters.Read<int>("size") * scaleY);
            _height = (int) MathF.Round(Parameters.Read<int>("size", 1) * scaleX);
        }
        else
        {
            _width = (int) MathF.Round(Parameters.Read<int>("size") * scaleX);
            _height = (int) MathF.Round(Parameters.Read<int>("size", 1) * scaleY);
        }
        
        // The original size and the offsets follow the same axis swap.
        if (rotate)
        {
            _origW = (int) MathF.Round(Parameters.Read<int>("orig") * scaleY);
            _origH = (int) MathF.Round(Parameters.Read<int>("orig", 1) * scaleX);
            _offsetX = (int) MathF.Round(Parameters.Read<int>("offset") * scaleY);
            _offsetY = (int) MathF.Round(Parameters.Read<int>("offset", 1) * scaleX);
        }
        else
        {
            _origW = (int) MathF.Round(Parameters.Read<int>("orig") * scaleX);
            _origH = (int) MathF.Round(Parameters.Read<int>("orig", 1) * scaleY);
            _offsetX = (int) MathF.Round(Parameters.Read<int>("offset") * scaleX);
            _offsetY = (int) MathF.Round(Parameters.Read<int>("offset", 1) * scaleY);
        }
    }
    
    public ITexture? GetTexture() => Page.GetTexture();

    public IModelAtlasPage? GetPage() => Page;

    ReadOnlySpan<char> IModelAtlasRegion.GetName() => Name.AsSpan();

    public bool SetName(ReadOnlySpan<char> name)
    {
        Name = new string(name);
        return true;
    }

    public int GetIndex() => -1;

    public bool SetIndex(int index) => true;

    public AtlasNameIndex GetNameIndex() => new(Name, -1);

    public bool SetNameIndex(AtlasNameIndex nameIndex)
    {
        Name = nameIndex.Name;
        return true;
    }

    public void GetBounds(out int x, out int y, out int w, out int h)
    {
        // Bounds give the region's footprint on the page, so a quarter-turned region swaps width
        // and height. Size 100x40 with rotate "true" yields w 40 and h 100.
        var rotate = Degrees;
        x = X;
        y= Y;
        w = rotate % 180 == 90 ? Height : Width;
        h = rotate % 180 == 90 ? Width : Height;
    }

    public void GetOffsets(out int x, out int y, out int w, out int h)
    {
        x = OffsetX;
        // The y offset is measured from the other edge: orig height 64, height 50 and offset y 4
        // give 64 - 50 - 4 = 10.
        y = OriginalHeight - Height - OffsetY;
        w = OriginalWidth;
        h = OriginalHeight;
    }

    public float GetRotation() => Degrees;

    public bool SetBounds(int x, int y, int w, int h) => false;

    public bool SetOffsets(int x, int y, int w, int h) => false;

    public bool SetRotation(float rot) => false;
}
