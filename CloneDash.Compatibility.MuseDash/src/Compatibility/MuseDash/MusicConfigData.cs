/*
 * Holds one chart entry: its id, time, note uid, length, blood flag, pathway, pathway name, layer,
 * and a curve that is kept out of JSON. Copy assigns every field, so a new field must be added
 * there too.
 */
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using System.Text.Json.Serialization;

namespace CloneDash.Compatibility.MuseDash;

public class MusicConfigData
{
    public int id;
    public decimal time;
    public string note_uid;
    public decimal length;
    public bool blood;
    public int pathway;
    public string pathway_name;
    public int layer;

    [JsonIgnore]
    public MD1_CurvePath curve;

    public MusicConfigData Copy() => new()
    {
        id = id,
        time = time,
        note_uid = note_uid,
        length = length,
        blood = blood,
        pathway = pathway,
        pathway_name = pathway_name,
        layer = layer,
        curve = curve
    };
}
