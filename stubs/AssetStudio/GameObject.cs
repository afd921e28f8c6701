/*
 * Stand-in for the Unity asset reader's game object: its data file is a JSON object holding the
 * serialized fields of the component the game's loaders read (see README.md), which ToType gives
 * as an ordered dictionary, as the reader does for serialized objects.
 */
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;

namespace AssetStudio;

public sealed class GameObject : Object
{
    public OrderedDictionary ToType()
    {
        OrderedDictionary fields = [];
        foreach (JProperty property in JObject.Parse(System.Text.Encoding.UTF8.GetString(ReadData())).Properties())
            fields[property.Name] = property.Value is JValue value ? value.Value : property.Value.ToString();
        return fields;
    }
}
