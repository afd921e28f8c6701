/*
 * Stand-in for the Unity asset reader's asset classes: a named asset read from one bundle file of
 * the stand-in format (see README.md), and the asset kinds that the game's loaders read: text,
 * audio and textures. Each reads its data file on first use and keeps it until unloaded.
 */
namespace AssetStudio;

public abstract partial class Object
{
    public string m_Name = "";
    public SerializedFile assetsFile = null!;
    public long m_PathID;
    public ClassIDType type;
    /// <summary>Set when the asset came with its fields ("data"), as a type tree would.</summary>
    public SerializedType? serializedType;
    internal Newtonsoft.Json.Linq.JObject? fields;

    /// <summary>The data file, relative to the bundle's folder.</summary>
    internal string dataPath = "";
    private byte[]? data;

    protected byte[] ReadData() => data ??= System.IO.File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(assetsFile.fullName)!, dataPath));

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

public sealed class Texture2D : Texture
{
    public int m_Width, m_Height;
    public TextureFormat m_TextureFormat;

    public byte[] GetImageData() => ReadData();

    /// <summary>The image file's bytes (a PNG).</summary>
    public ResourceReader image_data => new(ReadData);
}

public enum TextureFormat
{
    Alpha8 = 1,
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
    DXT1 = 10,
    DXT5 = 12,
}
