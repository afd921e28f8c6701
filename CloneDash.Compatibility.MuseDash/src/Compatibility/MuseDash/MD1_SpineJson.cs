/*
 * Turns a JSON skeleton into the binary skeleton layout. IsJson tells the two forms apart by their
 * first meaningful byte. ToBinary writes bones, slots, skins, events and animations in that fixed
 * order through a Writer. Names become indices through dictionaries filled as each section is
 * written, so later sections can only refer to bones, slots and events already seen. Referenced
 * strings collect in the Writer's table, which is complete only at the end, so the header holding
 * that table is built last in a second Writer and the body is appended behind it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CloneDash.Compatibility.MuseDash;

/// <summary>
/// JSON exports are converted into the binary skeleton layout, so one reader serves both
/// formats. Whatever this converter doesn't model is refused rather than dropped.
/// </summary>
public static class MD1_SpineJson
{
    /// <summary>
    /// Skips an optional UTF-8 byte order mark and any leading tab, newline, carriage return or
    /// space. It returns true only if the next byte opens an object, so an empty array,
    /// all-whitespace input or a JSON array root gives false.
    /// </summary>
    public static bool IsJson(byte[] data)
    {
        var start = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        while (start < data.Length && data[start] is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ')
            start++;
        return start < data.Length && data[start] == '{';
    }

    /// <summary>
    /// Only a JSON number counts. A missing property, or one holding a string, null or anything
    /// else, yields the fallback, so "1.5" in quotes reads as the fallback.
    /// </summary>
    private static float Num(JsonElement element, string name, float fallback = 0)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetSingle() : fallback;

    /// <summary>
    /// Same rule as Num, but GetInt32 throws FormatException for a number with a fraction or one
    /// outside the int range, such as 2.5.
    /// </summary>
    private static int Integer(JsonElement element, string name, int fallback = 0)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : fallback;

    /// <summary>
    /// Only the literals true and false count; a missing or non-boolean value yields the fallback.
    /// </summary>
    private static bool Flag(JsonElement element, string name, bool fallback)
        => element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    /// <summary>
    /// Returns null for a missing or non-string value; callers rely on that null both for
    /// dictionary lookups and for writers that encode null as zero.
    /// </summary>
    private static string Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Members come in document order, and that order becomes the order of records, and so of
    /// indices, in the output.
    /// </summary>
    private static IEnumerable<JsonProperty> Props(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value.EnumerateObject() : default;

    private static IEnumerable<JsonElement> Items(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : default;

    /// <summary>
    /// Refuses a feature only when its property holds a non-empty object or array. An absent
    /// property, {}, [] or a scalar all pass, so exports that write empty sections still convert.
    /// </summary>
    private static void Unsupported(JsonElement element, string name, string what)
    {
        if (!element.TryGetProperty(name, out var value)) return;
        var populated = value.ValueKind == JsonValueKind.Object
            ? value.EnumerateObject().Any()
            : value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0;
        if (populated)
            throw new NotSupportedException($"JSON skeletons with {what} aren't supported yet.");
    }

    /// <summary>
    /// Reads the hex text as a 32-bit unsigned value and keeps its bits as an int, so "ff0000ff"
    /// becomes 0xFF0000FF. Null or empty text gives the fallback, and text that isn't hex makes
    /// Convert throw FormatException.
    /// </summary>
    private static int Color(string hex, int fallback)
        => string.IsNullOrEmpty(hex) ? fallback : unchecked((int)Convert.ToUInt32(hex, 16));

    // Linear collapses to a single type byte; bezier carries its four control numbers.
    private static void Curve(Writer writer, JsonElement key, bool last)
    {
        // The last key of a timeline writes no curve at all, so readers expect one curve fewer
        // than there are keys.
        if (last) return;
        // No curve property is written as type 0.
        if (!key.TryGetProperty("curve", out var curve)) { writer.Byte(0); return; }

        switch (curve.ValueKind)
        {
            // An array is written as type 2 followed by every number it holds, however many that
            // is.
            case JsonValueKind.Array:
            {
                var curveValues = new List<float>();
                foreach (var value in curve.EnumerateArray())
                    curveValues.Add(value.GetSingle());
                writer.Byte(2);
                foreach (var value in curveValues)
                    writer.Float(value);
                return;
            }
            // Any string, such as "stepped", becomes type 1 without its text being examined.
            case JsonValueKind.String:
                writer.Byte(1);
                return;
        }

        // Otherwise the curve is a single number taken as the first control value, with the other
        // three read from the sibling properties c2, c3 and c4. Example: {"curve":0.25} writes 2,
        // 0.25, 0, 1, 1.
        writer.Byte(2);
        writer.Float(curve.GetSingle());
        writer.Float(Num(key, "c2"));
        writer.Float(Num(key, "c3", 1));
        writer.Float(Num(key, "c4", 1));
    }

    /// <summary>
    /// A named transform mode maps to bytes 1 through 4. Anything else, including no mode, falls
    /// back to the inheritRotation and inheritScale flags, which reuse bytes 2 and 3 with rotation
    /// checked first: both flags false writes 2, and neither flag present writes 0.
    /// </summary>
    private static byte TransformMode(JsonElement bone) => Str(bone, "transform") switch
    {
        "onlyTranslation" => 1,
        "noRotationOrReflection" => 2,
        "noScale" => 3,
        "noScaleOrReflection" => 4,
        _ => !Flag(bone, "inheritRotation", true) ? (byte)2 : !Flag(bone, "inheritScale", true) ? (byte)3 : (byte)0,
    };

    /// <summary>
    /// Unknown or missing blend names, including "normal", write 0.
    /// </summary>
    private static byte BlendMode(string blend) => blend switch
    {
        "additive" => 1,
        "multiply" => 2,
        "screen" => 3,
        _ => 0,
    };

    /// <summary>
    /// Writes one skin as a slot count, then for each slot its index, an attachment count and the
    /// attachments. A non-object value, such as the default element from a skin without
    /// attachments, writes a count of zero. A slot name that no slot declared makes the dictionary
    /// throw KeyNotFoundException.
    /// </summary>
    private static void SkinAttachments(Writer writer, JsonElement attachments, Dictionary<string, int> slots)
    {
        var perSlot = attachments.ValueKind == JsonValueKind.Object ? attachments.EnumerateObject().ToList() : new List<JsonProperty>();
        writer.VarInt(perSlot.Count);
        foreach (var slot in perSlot)
        {
            writer.VarInt(slots[slot.Name]);
            var named = slot.Value.EnumerateObject().ToList();
            writer.VarInt(named.Count);
            foreach (var record in named)
            {
                var attachment = record.Value;
                // A missing type means region, the only kind that is written; every other type is
                // refused.
                var type = Str(attachment, "type") ?? "region";
                if (type != "region")
                    throw new NotSupportedException($"JSON skeletons with {type} attachments aren't supported yet.");

                // The map key and the optional name are separate references, and an absent name
                // writes zero rather than repeating the key.
                writer.Ref(record.Name);
                writer.Ref(Str(attachment, "name"));
                writer.Byte(0);
                writer.Ref(Str(attachment, "path"));
                writer.Float(Num(attachment, "rotation"));
                writer.Float(Num(attachment, "x"));
                writer.Float(Num(attachment, "y"));
                writer.Float(Num(attachment, "scaleX", 1));
                writer.Float(Num(attachment, "scaleY", 1));
                // Width and height default to 32 when omitted; the tint below defaults to all bits
                // set.
                writer.Float(Num(attachment, "width", 32));
                writer.Float(Num(attachment, "height", 32));
                writer.Int(Color(Str(attachment, "color"), unchecked((int)0xFFFFFFFF)));
            }
        }
    }

    /// <summary>
    /// Field order matches the binary skeleton format, so the existing reader runs over the
    /// result unchanged.
    /// </summary>
    public static byte[] ToBinary(byte[] json)
    {
        // Same byte order mark test as IsJson; the parser gets only the bytes after the mark.
        var start = json.Length >= 3 && json[0] == 0xEF && json[1] == 0xBB && json[2] == 0xBF ? 3 : 0;
        using var document = JsonDocument.Parse(json.AsMemory(start));
        var root = document.RootElement;
        var writer = new Writer();

        // Skeleton-level constraints are checked before anything is written.
        Unsupported(root, "ik", "IK constraints");
        Unsupported(root, "transform", "transform constraints");
        Unsupported(root, "path", "path constraints");

        // Indices come from array position, so a bone's parent must appear earlier in the list; a
        // forward or unknown parent name throws KeyNotFoundException. A repeated name overwrites
        // the earlier entry.
        var boneIndex = new Dictionary<string, int>();
        var bones = Items(root, "bones").ToList();
        writer.VarInt(bones.Count);
        for (var index = 0; index < bones.Count; index++)
        {
            var bone = bones[index];
            var name = Str(bone, "name");
            boneIndex[name] = index;

            // The first bone is the root and writes no parent.
            writer.String(name);
            if (index != 0)
                writer.VarInt(boneIndex[Str(bone, "parent")]);
            writer.Float(Num(bone, "rotation"));
            writer.Float(Num(bone, "x"));
            writer.Float(Num(bone, "y"));
            writer.Float(Num(bone, "scaleX", 1));
            writer.Float(Num(bone, "scaleY", 1));
            writer.Float(Num(bone, "shearX"));
            writer.Float(Num(bone, "shearY"));
            writer.Float(Num(bone, "length"));
            writer.Byte(TransformMode(bone));
            writer.Bool(Flag(bone, "skin", false));
        }

        // Slots resolve their bone through boneIndex; slotIndex in turn serves skins, slot
        // timelines and draw order below.
        var slotIndex = new Dictionary<string, int>();
        var slots = Items(root, "slots").ToList();
        writer.VarInt(slots.Count);
        for (var index = 0; index < slots.Count; index++)
        {
            var slot = slots[index];
            var name = Str(slot, "name");
            slotIndex[name] = index;

            writer.String(name);
            writer.VarInt(boneIndex[Str(slot, "bone")]);
            writer.Int(Color(Str(slot, "color"), unchecked((int)0xFFFFFFFF)));
            writer.Int(Color(Str(slot, "dark"), unchecked((int)0xFFFFFFFF)));

            // The setup attachment is written as a reference, so a slot without one writes zero.
            writer.Ref(Str(slot, "attachment"));
            writer.Byte(BlendMode(Str(slot, "blend")));
        }

        // Constraint counts are always zero: populated ones were refused above.
        writer.VarInt(0);
        writer.VarInt(0);
        writer.VarInt(0);

        // A skin's constraints are refused when populated, like the skeleton's above.
        var skins = new List<(string name, JsonElement attachments, JsonElement? owner)>();
        // Two layouts are accepted: an array of skin objects, or an object keyed by skin name
        // whose values are the attachments themselves. Only the array form keeps the skin object
        // as owner, so only it can list bones or carry constraints. An unnamed array entry becomes
        // "default".
        if (root.TryGetProperty("skins", out var skinList))
        {
            if (skinList.ValueKind == JsonValueKind.Array)
            {
                foreach (var skin in skinList.EnumerateArray())
                    skins.Add((Str(skin, "name") ?? "default", skin.TryGetProperty("attachments", out var perSlot) ? perSlot : default, skin));
            }
            else if (skinList.ValueKind == JsonValueKind.Object)
            {
                foreach (var skin in skinList.EnumerateObject())
                    skins.Add((skin.Name, skin.Value, null));
            }
        }

        // The default skin writes only its attachments, with no name, bones or constraint counts.
        // When it is absent, the default tuple has a null name and a zero slot count is written
        // instead.
        var defaultSkin = skins.FirstOrDefault(skin => skin.name == "default");
        if (defaultSkin.name == null)
            writer.VarInt(0);
        else
            SkinAttachments(writer, defaultSkin.attachments, slotIndex);

        // Every other skin follows in its original order; entries named "default" beyond the first
        // match appear in neither list.
        var namedSkins = new List<(string name, JsonElement attachments, JsonElement? owner)>();
        foreach (var skin in skins)
            if (skin.name != "default") namedSkins.Add(skin);
        writer.VarInt(namedSkins.Count);
        foreach (var skin in namedSkins)
        {
            writer.Ref(skin.name);

            // Each listed bone name must already be in boneIndex.
            var members = skin.owner is JsonElement owner ? Items(owner, "bones").ToList() : new List<JsonElement>();
            writer.VarInt(members.Count);
            foreach (var member in members)
                writer.VarInt(boneIndex[member.GetString()]);

            // These checks run after the skin's name and bones are written; the three zeros after
            // them are its empty constraint counts.
            if (skin.owner is JsonElement skinDefinition)
            {
                Unsupported(skinDefinition, "ik", "skin constraints");
                Unsupported(skinDefinition, "transform", "skin constraints");
                Unsupported(skinDefinition, "path", "skin constraints");
            }
            writer.VarInt(0);
            writer.VarInt(0);
            writer.VarInt(0);

            SkinAttachments(writer, skin.attachments, slotIndex);
        }

        // An event's default payload is the definition as given; a key repeats the name and
        // carries its own values only where they differ.
        var eventIndex = new Dictionary<string, int>();
        var eventDefinitions = new List<JsonElement>();
        // Events are indexed by position, and their definitions are kept so animation keys can
        // fall back to them.
        var events = Props(root, "events").ToList();
        writer.VarInt(events.Count);
        foreach (var record in events)
        {
            eventIndex[record.Name] = eventDefinitions.Count;
            eventDefinitions.Add(record.Value);
            writer.Ref(record.Name);
            writer.SignedVarInt(Integer(record.Value, "int"));
            writer.Float(Num(record.Value, "float"));
            // A missing string is written as empty text with length prefix 1. A missing audio
            // value writes 0 and also drops volume and balance.
            writer.String(Str(record.Value, "string") ?? "");
            var audio = Str(record.Value, "audio");
            writer.String(audio);
            if (audio != null)
            {
                writer.Float(Num(record.Value, "volume", 1));
                writer.Float(Num(record.Value, "balance"));
            }
        }

        // Each animation writes its sections in a fixed order: slots, bones, four empty constraint
        // and deform sections, draw order, then events.
        var animations = Props(root, "animations").ToList();
        writer.VarInt(animations.Count);
        foreach (var animation in animations)
        {
            var track = animation.Value;
            writer.String(animation.Name);

            Unsupported(track, "ik", "IK timelines");
            Unsupported(track, "transform", "transform timelines");
            Unsupported(track, "path", "path timelines");

            // "ffd" is checked alongside "deform", so both spellings are refused.
            Unsupported(track, "deform", "deform timelines");
            Unsupported(track, "ffd", "deform timelines");

            // --- slot timelines ---
            var slotTimelines = Props(track, "slots").ToList();
            writer.VarInt(slotTimelines.Count);
            foreach (var slotTimeline in slotTimelines)
            {
                writer.VarInt(slotIndex[slotTimeline.Name]);
                JsonElement kinds = slotTimeline.Value;
                var kindList = kinds.EnumerateObject().ToList();
                writer.VarInt(kindList.Count);
                foreach (var kind in kindList)
                {
                    kinds = kind.Value;
                    var keys = kinds.EnumerateArray().ToList();
                    switch (kind.Name)
                    {
                        // Attachment keys carry only a time and a name reference, never a curve.
                        case "attachment":
                            writer.Byte(0);
                            writer.VarInt(keys.Count);
                            foreach (var key in keys)
                            {
                                writer.Float(Num(key, "time"));
                                writer.Ref(Str(key, "name"));
                            }
                            break;

                        case "color":
                            writer.Byte(1);
                            writer.VarInt(keys.Count);
                            for (var index = 0; index < keys.Count; index++)
                            {
                                writer.Float(Num(keys[index], "time"));
                                writer.Int(Color(Str(keys[index], "color"), unchecked((int)0xFFFFFFFF)));
                                Curve(writer, keys[index], index == keys.Count - 1);
                            }
                            break;

                        // The light color defaults to all bits set and the dark color to 0.
                        case "twoColor":
                            writer.Byte(2);
                            writer.VarInt(keys.Count);
                            for (var index = 0; index < keys.Count; index++)
                            {
                                writer.Float(Num(keys[index], "time"));
                                writer.Int(Color(Str(keys[index], "light"), unchecked((int)0xFFFFFFFF)));
                                writer.Int(Color(Str(keys[index], "dark"), 0));
                                Curve(writer, keys[index], index == keys.Count - 1);
                            }
                            break;

                        // Unknown kinds throw, although earlier kinds of the same slot have
                        // already been written.
                        default:
                            throw new NotSupportedException($"JSON slot timeline '{kind.Name}' isn't supported yet.");
                    }
                }
            }

            // --- bone timelines ---
            var boneTimelines = Props(track, "bones").ToList();
            writer.VarInt(boneTimelines.Count);
            foreach (var boneTimeline in boneTimelines)
            {
                writer.VarInt(boneIndex[boneTimeline.Name]);
                JsonElement kinds = boneTimeline.Value;
                var kindList = kinds.EnumerateObject().ToList();
                writer.VarInt(kindList.Count);
                foreach (var kind in kindList)
                {
                    kinds = kind.Value;
                    // Unknown kinds throw here, before their type byte is written.
                    var type = kind.Name switch
                    {
                        "rotate" => (byte)0,
                        "translate" => (byte)1,
                        "scale" => (byte)2,
                        "shear" => (byte)3,
                        _ => throw new NotSupportedException($"JSON bone timeline '{kind.Name}' isn't supported yet."),
                    };

                    // Scale keys default to 1, the others to 0.
                    var keys = kinds.EnumerateArray().ToList();
                    var fallback = type == 2 ? 1f : 0f;
                    writer.Byte(type);
                    writer.VarInt(keys.Count);
                    for (var index = 0; index < keys.Count; index++)
                    {
                        writer.Float(Num(keys[index], "time"));
                        // Rotate keys carry a single angle; the other kinds carry an x and y pair.
                        if (type == 0)
                        {
                            writer.Float(Num(keys[index], "angle"));
                        }
                        else
                        {
                            // Example: the scale key {"time":0.5,"x":2} writes 0.5, 2 and 1,
                            // because y falls back to 1.
                            writer.Float(Num(keys[index], "x", fallback));
                            writer.Float(Num(keys[index], "y", fallback));
                        }
                        Curve(writer, keys[index], index == keys.Count - 1);
                    }
                }
            }

            // --- constraint and deform timelines: none, for the reason given above ---
            writer.VarInt(0);
            writer.VarInt(0);
            writer.VarInt(0);
            writer.VarInt(0);

            // --- draw order timelines ---
            var drawOrders = new List<JsonElement>(Items(track, "drawOrder"));
            drawOrders.AddRange(Items(track, "draworder"));
            writer.VarInt(drawOrders.Count);
            foreach (var drawOrder in drawOrders)
            {
                writer.Float(Num(drawOrder, "time"));
                var offsets = Items(drawOrder, "offsets").ToList();
                writer.VarInt(offsets.Count);
                foreach (var slot in offsets)
                {
                    // Each offset names a slot, which must be known, and its shift is written with
                    // the unsigned varint encoding.
                    writer.VarInt(slotIndex[Str(slot, "slot")]);
                    writer.VarInt(Integer(slot, "offset"));
                }
            }

            // --- event timelines: a key repeats the event; its explicit values win ---
            var eventKeys = new List<JsonElement>(Items(track, "events"));
            writer.VarInt(eventKeys.Count);
            foreach (var key in eventKeys)
            {
                // The key's name must match a declared event or the lookup throws
                // KeyNotFoundException. The definition supplies every value the key leaves out.
                var definition = eventDefinitions[eventIndex[Str(key, "name")]];
                writer.Float(Num(key, "time"));
                writer.VarInt(eventIndex[Str(key, "name")]);
                // Example: definition {"int":5} and key {"name":"hit","time":1} write time 1,
                // hit's index, then zigzag 10 for the inherited 5.
                writer.SignedVarInt(Integer(key, "int", Integer(definition, "int")));
                writer.Float(Num(key, "float", Num(definition, "float")));
                var overriddenString = Str(key, "string");
                // A key without its own string writes only a false byte.
                writer.Bool(overriddenString != null);
                if (overriddenString != null)
                    writer.String(overriddenString);
                // Volume and balance follow only when the definition has audio. Each value comes
                // from the key first, then the definition, then 1 or 0.
                if (Str(definition, "audio") != null)
                {
                    writer.Float(Num(key, "volume", Num(definition, "volume", 1)));
                    writer.Float(Num(key, "balance", Num(definition, "balance")));
                }
            }
        }

        // The header needs its own Writer because it ends with the reference table, which is
        // complete only after the whole body has been written.
        var footer = new Writer();
        // A missing or non-object skeleton section gives empty strings and zero sizes.
        var skeleton = root.TryGetProperty("skeleton", out var life) ? life : default;
        footer.String(skeleton.ValueKind == JsonValueKind.Object ? Str(skeleton, "hash") ?? "" : "");
        footer.String(skeleton.ValueKind == JsonValueKind.Object ? Str(skeleton, "spine") ?? "" : "");
        footer.Float(skeleton.ValueKind == JsonValueKind.Object ? Num(skeleton, "x") : 0);
        footer.Float(skeleton.ValueKind == JsonValueKind.Object ? Num(skeleton, "y") : 0);
        footer.Float(skeleton.ValueKind == JsonValueKind.Object ? Num(skeleton, "width") : 0);
        footer.Float(skeleton.ValueKind == JsonValueKind.Object ? Num(skeleton, "height") : 0);
        footer.Bool(false);
        // The table lists strings in first-use order, so the index plus one written by Ref points
        // at its entry here.
        footer.VarInt(writer.RefStrings.Count);
        foreach (var text in writer.RefStrings)
            footer.String(text);

        // The body stream sits at its end after writing, so it is rewound before being appended
        // behind the header.
        writer.Stream.Position = 0;
        writer.Stream.CopyTo(footer.Stream);
        return footer.Stream.ToArray();
    }

    /// <summary>
    /// Holds one output stream plus a table of deduplicated reference strings; each ToBinary call
    /// creates its own instances.
    /// </summary>
    private class Writer
    {
        public readonly MemoryStream Stream = new();
        public readonly List<string> RefStrings = new();
        /// <summary>
        /// Maps each text to its position in RefStrings, so repeated text reuses one entry.
        /// </summary>
        private readonly Dictionary<string, int> refIndex = new();

        public void Byte(byte value) => Stream.WriteByte(value);
        public void Bool(bool value) => Stream.WriteByte(value ? (byte)1 : (byte)0);

        /// <summary>
        /// Writes four bytes, most significant first, so 1 becomes 00 00 00 01.
        /// </summary>
        public void Int(int value)
        {
            Span<byte> big = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(big, value);
            Stream.Write(big);
        }

        /// <summary>
        /// A float goes out as its IEEE 754 bit pattern in the same byte order, so 1.0f becomes 3F
        /// 80 00 00.
        /// </summary>
        public void Float(float value) => Int(BitConverter.SingleToInt32Bits(value));

        /// <summary>
        /// Writes seven bits per byte, lowest group first, with the high bit set on every byte
        /// except the last. Example: 300 writes AC 02. A negative value is read as unsigned and
        /// takes five bytes.
        /// </summary>
        public void VarInt(int value)
        {
            var unsigned = (uint)value;
            while (unsigned >= 0x80)
            {
                Stream.WriteByte((byte)(unsigned | 0x80u));
                unsigned >>= 7;
            }
            Stream.WriteByte((byte)unsigned);
        }

        /// <summary>
        /// The zigzag mapping keeps small negatives short: 0, -1, 1 and -2 become 0, 1, 2 and 3
        /// before the varint is written.
        /// </summary>
        public void SignedVarInt(int value) => VarInt(unchecked((int)(((uint)value << 1) ^ (uint)(value >> 31))));

        /// <summary>
        /// The length prefix is the UTF-8 byte count plus one, so zero can mean null. An empty
        /// string writes just 1, and "ab" writes 3 followed by its two bytes.
        /// </summary>
        public void String(string text)
        {
            if (text == null)
            {
                VarInt(0);
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            VarInt(bytes.Length + 1);
            Stream.Write(bytes);
        }

        /// <summary>Records the string in the footer's table and writes its index plus one;
        /// null writes zero.</summary>
        public void Ref(string text)
        {
            if (text == null)
            {
                VarInt(0);
                return;
            }
            // Lookup uses the dictionary's default, case-sensitive comparer. The first use of a
            // text appends it to the table, and later uses of equal text get the same index.
            if (!refIndex.TryGetValue(text, out var index))
            {
                index = refIndex[text] = RefStrings.Count;
                RefStrings.Add(text);
            }
            VarInt(index + 1);
        }
    }
}
