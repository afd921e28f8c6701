/*
 * Stand-in for the Unity asset reader's serialized file: one bundle file of the stand-in format,
 * a JSON object listing its assets (see README.md).
 */
using Newtonsoft.Json.Linq;

namespace AssetStudio;

public sealed class SerializedFile
{
    public readonly string fullName;
    public readonly string fileName;
    public readonly List<Object> Objects = [];

    private static readonly Dictionary<string, Func<Object>> kinds = new()
    {
        ["TextAsset"] = () => new TextAsset(),
        ["AudioClip"] = () => new AudioClip(),
        ["Texture2D"] = () => new Texture2D(),
        ["GameObject"] = () => new GameObject(),
    };

    /// <summary>
    /// Reads the bundle's asset list; a malformed bundle throws InvalidDataException.
    /// </summary>
    public SerializedFile(string path)
    {
        fullName = Path.GetFullPath(path);
        fileName = Path.GetFileName(path);
        JObject root;
        try
        {
            root = JObject.Parse(File.ReadAllText(path));
        }
        catch (Newtonsoft.Json.JsonException e)
        {
            throw new InvalidDataException($"{fileName}: {e.Message}", e);
        }

        foreach (JToken entry in root["assets"] as JArray ?? throw new InvalidDataException($"{fileName}: no \"assets\" list"))
        {
            string? type = (string?)entry["type"], name = (string?)entry["name"], file = (string?)entry["file"];
            if (type is null || name is null || file is null || !kinds.TryGetValue(type, out Func<Object>? create))
                throw new InvalidDataException($"{fileName}: bad asset entry {entry.ToString(Newtonsoft.Json.Formatting.None)}");
            Object asset = create();
            asset.m_Name = name;
            asset.dataPath = file;
            asset.assetsFile = this;
            Objects.Add(asset);
        }
    }
}
