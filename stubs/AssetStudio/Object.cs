/*
 * Stand-in for the Unity asset reader's asset classes: a named asset read from one bundle file of
 * the stand-in format (see README.md), and the asset kinds that the game's loaders read: text,
 * audio and textures. Each reads its data file on first use and keeps it until unloaded.
 */
namespace AssetStudio;

public abstract class Object
{
    public string m_Name = "";
    public SerializedFile assetsFile = null!;

    /// <summary>The data file, relative to the bundle's folder.</summary>
    internal string dataPath = "";
    private byte[]? data;

    protected byte[] ReadData() => data ??= File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(assetsFile.fullName)!, dataPath));

    internal void Unload() => data = null;
}

public sealed class TextAsset : Object
{
    public byte[] m_Script => ReadData();
}

public sealed class AudioClip : Object
{
    public byte[] GetAudioData() => ReadData();
}

public sealed class Texture2D : Object
{
    public byte[] GetImageData() => ReadData();
}
