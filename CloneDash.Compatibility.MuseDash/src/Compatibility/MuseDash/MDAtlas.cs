/*
 * Presents two name-keyed dictionaries, one of pages and one of regions, as a runtime texture
 * atlas. Lookups scan a dictionary in order and compare each key as a character span, so callers
 * can pass slices of a string. Edit returns null, so the atlas can't be edited. Dispose releases
 * each page through its own Dispose.
 */
using System;
using System.Collections.Generic;
using Nucleus.Common.Models;

namespace CloneDash.Compatibility.MuseDash;

public class MDAtlas(Dictionary<string, MDAtlasPage> pages, Dictionary<string, MDAtlasRegion> regions) : IRuntimeTextureAtlas
{
    private Dictionary<string, MDAtlasPage>? pagesByName = pages;
    private Dictionary<string, MDAtlasRegion>? regionsByName = regions;

    public Dictionary<string, MDAtlasPage> Pages => pagesByName!;

    public Dictionary<string, MDAtlasRegion> Regions => regionsByName!;

    private bool disposed;

    public ITextureAtlasEdit? Edit() => null;

    public IModelAtlasPage? GetPage(ReadOnlySpan<char> name)
    {
        foreach (var (page_name, page) in Pages)
            if (page_name.AsSpan().SequenceEqual(name))
                return page;
        return null;
    }

    public IModelAtlasRegion? GetRegion(ReadOnlySpan<char> name, int index = -1)
    {
        foreach (var (region_name, region) in Regions)
            if (region_name.AsSpan().SequenceEqual(name))
                return region;
        return null;
    }

    public void Dispose()
    {
        // The flag makes repeat calls return here, so each page is disposed at most once.
        if (disposed) return;
        foreach (var (_, page) in Pages)
            page.Dispose();
        pagesByName = null;
        disposed = true;
    }
}
