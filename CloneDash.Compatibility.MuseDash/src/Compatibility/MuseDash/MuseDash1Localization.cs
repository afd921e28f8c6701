/*
 * Reads the original game's localization entries from Odin-serialized data and applies the one for
 * the chosen language to nodes of a rebuilt UnityCanvas. Apply tokenizes one Localization
 * behaviour, finds its source type and its target node, and splits the tokens into value/option
 * pairs. It picks one pair and changes the target's text, font size, position, size, scale,
 * activity, sprite or child visibility, logging each change in the node's Notes. ApplyGlobalFonts
 * reads LocalizationSettings and swaps fonts across the tree, but only on text that Apply has
 * already marked Localized. Every reference is an index into the references list and is
 * range-checked before the canvas resolves it.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Numerics;
using AssetStudio;

using CloneDash.Compatibility.Unity;

namespace CloneDash.Compatibility.MuseDash;

public static class MuseDash1Localization
{
    public const string ENGLISH = "English";
    public const string OTHERS = "Others";

    /// <summary>
    /// Option names that Apply treats as a match for any requested language, so a "16:9" or "PC"
    /// entry ends the search just as an exact language match does.
    /// </summary>
    public static readonly string[] ActiveOptions = ["16:9", "Keyboard", "PC"];

    /// <summary>
    /// Returns false only when the class is not "Localization", there is no serialization data or
    /// there are no pairs. Otherwise it returns true, even when the target lacks the needed
    /// component or the source type is unsupported.
    /// </summary>
    public static bool Apply(UnityCanvas canvas, CanvasNode node, MonoBehaviour behaviour, string className, OrderedDictionary data, string language = ENGLISH)
    {
        if (className != "Localization" || !UnityOdinSerialization.TryGetSerializationData(data, out var bytes, out var references))
            return false;

        var tokens = UnityOdinSerialization.Tokenize(bytes);
        var sourceType = SourceType(tokens);
        // Falls back to the behaviour's own node when there is no usable "target" reference.
        var target = ResolveTarget(canvas, node, behaviour, tokens, references);
        var pairs = ReadPairs(tokens);
        if (pairs.Count == 0)
            return false;

        // The first pair is the default when no option name resolves to a match.
        var value = pairs[0].Value;
        var option = "";
        // The first pair named like language or in ActiveOptions wins and ends the loop. An
        // "Others" pair is kept only as a fallback. For example, with pairs [Chinese, Others,
        // English] and language English, the Others value is held until English replaces it and
        // breaks.
        foreach (var candidate in pairs)
        {
            // Pairs whose option reference is out of range or cannot be resolved are skipped and
            // can never be chosen.
            if (candidate.Reference < 0 || candidate.Reference >= references.Count || !canvas.TryResolve<MonoBehaviour>(behaviour, (OrderedDictionary)references[candidate.Reference]!, out var localization))
                continue;

            if (localization.m_Name == language || ActiveOptions.Contains(localization.m_Name))
            {
                value = candidate.Value;
                option = localization.m_Name;
                break;
            }

            if (localization.m_Name == OTHERS && option != OTHERS)
            {
                value = candidate.Value;
                option = OTHERS;
            }
        }
        // From here on, language is the chosen option name, or stays unchanged if nothing matched;
        // it is used only in the notes.
        language = option.Length > 0 ? option : language;

        switch (sourceType)
        {
            case "TextSource":
                if (target.Text == null)
                    return true;
                // Localized is set even when no string is found, so ApplyGlobalFonts can still
                // replace this node's font.
                target.Text.Localized = true;
                if (value.FirstOrDefault(token => token.Value is string).Value is string text)
                {
                    target.Text.Text = text;
                    node.Notes.Add($"localized ({language}) text of {target.Path} = \"{text}\"");
                }
                return true;

            case "FontSizeSource":
                // Only the first number is used, and values of zero or less are ignored; the cast
                // truncates, so 24.7 becomes 24.
                if (target.Text != null && Numbers(value).FirstOrDefault() is { } size && size > 0)
                {
                    target.Text.FontSize = (int)size;
                    node.Notes.Add($"localized ({language}) font size of {target.Path} = {size}");
                }
                return true;

            case "RectTramPosSource":
                // Needs at least two numbers; any extra ones are ignored, as are shorter lists.
                if (Numbers(value) is [var x, var y, ..])
                {
                    target.AnchoredPosition = new System.Numerics.Vector2(x, y);
                    node.Notes.Add($"localized ({language}) position of {target.Path} = ({x}, {y})");
                }
                return true;

            case "RectTramSizeSource":
                if (Numbers(value) is [var width, var height, ..])
                {
                    target.SizeDelta = new System.Numerics.Vector2(width, height);
                    node.Notes.Add($"localized ({language}) size of {target.Path} = ({width}, {height})");
                }
                return true;

            case "ScaleSource":
                if (Numbers(value) is [var scaleX, var scaleY, var scaleZ, ..])
                {
                    target.Scale = new System.Numerics.Vector3(scaleX, scaleY, scaleZ);
                    node.Notes.Add($"localized ({language}) scale of {target.Path} = ({scaleX}, {scaleY}, {scaleZ})");
                }
                return true;

            case "GameObjectSource":
                if (value.FirstOrDefault(token => token.Value is bool).Value is bool active)
                {
                    target.Active = active;
                    node.Notes.Add($"localized ({language}) active of {target.Path} = {active}");
                }
                return true;

            case "ComponentSource":
                // Only an explicit false acts: clearing both Text and Image removes the graphic,
                // while true or a missing bool leaves it as it is.
                if (value.FirstOrDefault(token => token.Value is bool).Value is bool componentActive && !componentActive)
                {
                    target.Text = null;
                    target.Image = null;
                    node.Notes.Add($"localized ({language}) disabled graphic of {target.Path}");
                }
                return true;

            case "ImageSource":
                if (target.Image != null && Reference<Sprite>(canvas, behaviour, value, references) is { } sprite)
                {
                    canvas.SetSprite(target.Image, sprite);
                    node.Notes.Add($"localized ({language}) sprite of {target.Path} = {sprite.m_Name}");
                }
                return true;

            case "ChildrenSource":
                // Every direct child except the matched node is deactivated; if the match is not a
                // direct child, all children end up inactive.
                if (Reference<AssetStudio.Object>(canvas, behaviour, value, references) is { } child && canvas.FindNode(child) is { } matched)
                {
                    foreach (var candidate in target.Children)
                        candidate.Active = candidate == matched;
                    node.Notes.Add($"localized ({language}) active child of {target.Path} = {matched.Name}");
                }
                return true;

            default:
                // Unknown source types, including the empty string returned when there is no
                // sourceType token, are recorded instead of failing.
                node.Unsupported.Add($"Localization {sourceType} [{behaviour.assetsFile.fileName}#{behaviour.m_PathID}]");
                return true;
        }
    }

    /// <summary>
    /// Uses the first LocalizationSettings behaviour found across files. Before the first
    /// "schemeEntry" token, each "font" reference is paired with the next "optionEntry". Every
    /// paired font becomes replaceable, and the last one whose option name equals language is
    /// selected. If none matches, nothing changes.
    /// </summary>
    public static void ApplyGlobalFonts(UnityCanvas canvas, IEnumerable<SerializedFile> files, string language = ENGLISH)
    {
        var settings = files.SelectMany(file => file.Objects).OfType<MonoBehaviour>().FirstOrDefault(behaviour => behaviour.m_Script.TryGet(out var script) && script.m_ClassName == "LocalizationSettings");
        if (settings == null || !UnityOdinSerialization.TryGetSerializationData(settings.ToType(), out var bytes, out var references))
            return;

        var replaceable = new HashSet<string>();
        Font? selected = null;
        var fontReference = -1;
        foreach (var token in UnityOdinSerialization.Tokenize(bytes))
        {
            if (token.Name == "schemeEntry")
                break;
            // Only type 11 tokens holding an in-range int reference can be a font or an option.
            if (token.Type != 11 || token.Value is not int reference || reference < 0 || reference >= references.Count)
                continue;

            if (token.Name == "font")
            {
                fontReference = reference;
            }
            else if (token.Name == "optionEntry" && fontReference >= 0)
            {
                if (canvas.TryResolve<Font>(settings, (OrderedDictionary)references[fontReference]!, out var font))
                {
                    replaceable.Add(UnityCanvas.Describe(font));
                    if (canvas.TryResolve<MonoBehaviour>(settings, (OrderedDictionary)references[reference]!, out var option) && option.m_Name == language)
                        selected = font;
                }
                // Cleared so that an optionEntry with no preceding font is ignored; a font with no
                // following entry is simply replaced by the next one.
                fontReference = -1;
            }
        }

        if (selected != null)
            ReplaceFonts(canvas.Root, replaceable, selected, language);
    }

    /// <summary>
    /// Walks the tree depth first. A font is changed only where the text is Localized, its current
    /// font is one of the replaceable ones, and it differs from the chosen font; other fonts are
    /// kept.
    /// </summary>
    private static void ReplaceFonts(CanvasNode node, HashSet<string> replaceable, Font font, string language)
    {
        if (node.Text is { Localized: true, FontSource: { } source } && replaceable.Contains(source) && source != UnityCanvas.Describe(font))
        {
            node.Notes.Add($"localized ({language}) global font {node.Text.Font} -> {font.m_Name}");
            UnityCanvas.SetFont(node.Text, font);
        }
        foreach (var child in node.Children)
            ReplaceFonts(child, replaceable, font, language);
    }

    /// <summary>
    /// Keeps the numbers in token order so they map to x, y, z: floats of type 31 or 32, ints of
    /// type 23 or 24, and any double. For example, int 100 (type 23) and float 2.5 (type 31) give
    /// [100, 2.5].
    /// </summary>
    private static List<float> Numbers(List<OdinToken> tokens)
    {
        var values = new List<float>();
        foreach (var token in tokens)
        {
            var value = token.Value switch
            {
                float single when token.Type is 31 or 32 => single,
                int integer when token.Type is 23 or 24 => integer,
                double floating => (float)floating,
                _ => (float?)null
            };
            if (value == null)
                continue;
            values.Add(value.Value);
        }
        return values;
    }

    /// <summary>
    /// Each "value" token opens a group that begins with itself and collects the following tokens.
    /// A type 11 "optionEntry" closes the group, and its int becomes the pair's reference. Tokens
    /// before the first "value" are ignored, and a group that a new "value" interrupts is dropped.
    /// </summary>
    private static List<(List<OdinToken> Value, int Reference)> ReadPairs(List<OdinToken> tokens)
    {
        var pairs = new List<(List<OdinToken> Value, int Reference)>();
        List<OdinToken>? value = null;
        foreach (var token in tokens)
        {
            if (token.Name == "value")
            {
                value = [token];
            }
            else if (value != null)
            {
                if (token.Name == "optionEntry" && token.Type == 11)
                {
                    pairs.Add((value, (int)token.Value!));
                    value = null;
                }
                else
                    value.Add(token);
            }
        }
        return pairs;
    }

    /// <summary>
    /// Uses the group's first type 11 token; returns null when there is none, when it is out of
    /// range, or when it does not resolve to a T.
    /// </summary>
    private static T? Reference<T>(UnityCanvas canvas, MonoBehaviour behaviour, List<OdinToken> value, IList references) where T : AssetStudio.Object
    {
        if (value.FirstOrDefault(token => token.Type == 11).Value is not int reference || reference < 0 || reference >= references.Count || !canvas.TryResolve<T>(behaviour, (OrderedDictionary)references[reference]!, out var resolved))
            return null;
        return resolved;
    }

    private static CanvasNode ResolveTarget(UnityCanvas canvas, CanvasNode node, MonoBehaviour behaviour, List<OdinToken> tokens, IList references)
    {
        var target = tokens.FirstOrDefault(token => token.Name == "target" && token.Type == 11);
        if (target.Value is int reference && reference >= 0 && reference < references.Count && canvas.TryResolve<AssetStudio.Object>(behaviour, (OrderedDictionary)references[reference]!, out var resolved) && canvas.FindNode(resolved) is { } found)
            return found;
        return node;
    }

    /// <summary>
    /// Takes the first type 40 string after the first "sourceType" token and keeps the text before
    /// the first comma and after the last dot. For example, "A.B.TextSource, Lib" gives
    /// "TextSource". Returns "" when either token is missing.
    /// </summary>
    private static string SourceType(List<OdinToken> tokens)
    {
        var index = tokens.FindIndex(token => token.Name == "sourceType");
        for (var i = index + 1; index >= 0 && i < tokens.Count; i++)
        {
            if (tokens[i].Type != 40 || tokens[i].Value is not string type)
                continue;
            var name = type.Split(',')[0];
            return name[(name.LastIndexOf('.') + 1)..];
        }
        return "";
    }
}
