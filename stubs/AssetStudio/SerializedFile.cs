/*
 * Stand-in for the Unity asset reader's serialized file: one bundle file of the stand-in format,
 * a JSON object listing its assets and the other bundles it points into (see README.md).
 */
using Newtonsoft.Json.Linq;

namespace AssetStudio;

public sealed class SerializedFile
{
    public readonly string fullName;
    public readonly string fileName;
    public readonly List<Object> Objects = [];
    public readonly List<FileIdentifier> m_Externals = [];
    internal AssetsManager? assetsManager;

    /// <summary>The file whose assets are being read, so that the pointers read with them know their file.</summary>
    [ThreadStatic] internal static SerializedFile? reading;

    private static readonly Dictionary<string, Func<Object>> kinds = new()
    {
        ["TextAsset"] = () => new TextAsset(),
        ["AudioClip"] = () => new AudioClip(),
        ["Texture2D"] = () => new Texture2D(),
        ["GameObject"] = () => new GameObject(),
        ["Transform"] = () => new Transform(),
        ["RectTransform"] = () => new RectTransform(),
        ["MonoBehaviour"] = () => new MonoBehaviour(),
        ["MonoScript"] = () => new MonoScript(),
        ["SpriteRenderer"] = () => new SpriteRenderer(),
        ["Sprite"] = () => new Sprite(),
        ["Material"] = () => new Material(),
        ["Shader"] = () => new Shader(),
        ["Mesh"] = () => new Mesh(),
        ["MeshFilter"] = () => new MeshFilter(),
        ["MeshRenderer"] = () => new MeshRenderer(),
        ["ParticleSystem"] = () => new ParticleSystem(),
        ["ParticleSystemRenderer"] = () => new ParticleSystemRenderer(),
        ["Animator"] = () => new Animator(),
        ["AnimatorController"] = () => new AnimatorController(),
        ["AnimationClip"] = () => new AnimationClip(),
        ["Font"] = () => new Font(),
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
            root = JObject.Parse(System.IO.File.ReadAllText(path));
        }
        catch (Newtonsoft.Json.JsonException e)
        {
            throw new InvalidDataException($"{fileName}: {e.Message}", e);
        }

        foreach (JToken external in root["externals"] as JArray ?? [])
            m_Externals.Add(new FileIdentifier { fileName = (string?)external ?? "" });
        reading = this;
        try
        {
            // An entry whose type is not a key of kinds throws here, whereas AssetStudio keeps an
            // asset of an unknown class as a plain Object.
            foreach (JToken entry in root["assets"] as JArray ?? throw new InvalidDataException($"{fileName}: no \"assets\" list"))
            {
                string? type = (string?)entry["type"], name = (string?)entry["name"], file = (string?)entry["file"];
                JObject? data = entry["data"] as JObject;
                if (type is null || name is null || (file is null && data is null) || !kinds.TryGetValue(type, out Func<Object>? create))
                    throw new InvalidDataException($"{fileName}: bad asset entry {entry.ToString(Newtonsoft.Json.Formatting.None)}");
                // Assets are built here in the constructor; in AssetStudio the file only lists
                // them, and the AssetsManager builds them afterwards.
                Object asset = create();
                asset.m_Name = name;
                asset.dataPath = file ?? "";
                asset.assetsFile = this;
                // Without an "id", the path ID is the entry's 1-based place among the assets: the
                // third gets 3. AssetStudio reads every path ID from the file.
                asset.m_PathID = (long?)entry["id"] ?? Objects.Count + 1;
                asset.type = Enum.Parse<ClassIDType>(type);
                if (data is not null)
                {
                    asset.fields = data;
                    asset.serializedType = new SerializedType { m_Type = type };
                    Newtonsoft.Json.JsonSerializer.CreateDefault().Populate(data.CreateReader(), asset);
                }
                Objects.Add(asset);
            }
        }
        catch (Exception e) when (e is Newtonsoft.Json.JsonException or ArgumentException or FormatException)
        {
            throw new InvalidDataException($"{fileName}: {e.Message}", e);
        }
        finally
        {
            reading = null;
        }
    }
}

/// <summary>A name that a file imports as an alias and uses nothing of.</summary>
public abstract class File;
