/*
 * Looks up victory and failure voice names per character from the original game's VoiceSetting
 * behaviour and returns one at random. The first GetRandomVoice call runs Load, and its map from
 * list name to character index to names is cached from then on. An empty map is also cached when
 * the settings are missing, so later calls return null.
 */
namespace CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;

public static class MuseDash1VoiceSetting
{
    public const string FAIL = "m_FailVoices";
    public const string VICTORY = "m_VictoryVoices";

    private static Dictionary<string, Dictionary<int, List<string>>>? voices;

    public static string? GetRandomVoice(string list, int characterIndex)
    {
        voices ??= Load();
        // Returns null when the list, the character index or its names are missing or empty.
        return voices.TryGetValue(list, out var indexed) && indexed.TryGetValue(characterIndex, out var names) && names.Count > 0 ? names[Random.Shared.Next(names.Count)] : null;
    }

    private static Dictionary<string, Dictionary<int, List<string>>> Load()
    {
        var result = new Dictionary<string, Dictionary<int, List<string>>>();
        var settings = MuseDash1Compatibility.StreamingAssets.FindAssetByName<AssetStudio.MonoBehaviour>("VoiceSetting".AsSpan());
        if (settings == null || !UnityOdinSerialization.TryGetSerializationData(settings.ToType(), out var bytes, out var references))
            return result;

        Dictionary<int, List<string>>? current = null;
        List<string>? category = null;
        var index = -1;
        foreach (var token in UnityOdinSerialization.Tokenize(bytes))
        {
            // A type 1 token whose name ends in "Voices", such as FAIL or VICTORY, starts a new
            // map and replaces any earlier map of the same name.
            if (token.Type == 1 && token.Name?.EndsWith("Voices") == true)
            {
                result[token.Name] = current = [];
                category = null;
                continue;
            }
            if (current == null)
                continue;
            // An "index" int starts a fresh name list for that character and replaces any earlier
            // list for the same index.
            if (token.Name == "index" && token.Value is int parsed)
            {
                category = current[index = parsed] = [];
            }
            else if (token.Name == "catNames")
            {
                // Stops collecting, so strings that follow "catNames" are not taken as voice names
                // until the next "index".
                category = null;
            }
            else if (token.Type == 40 && token.Value is string name && category != null)
            {
                category.Add(name);
            }
        }
        return result;
    }
}
