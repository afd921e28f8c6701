/*
 * Field holder for one note definition: its ids and mirror uid, scene, description, prefab, type,
 * effect, key audio, boss action, scene change names, left and right perfect and great ranges,
 * damage, pathway, speed, score, fever, and combo and display flags.
 */
namespace CloneDash.Compatibility.MuseDash;

public class NoteConfigData
{
    public string id;
    public string ibms_id;
    public string uid;
    public string mirror_uid;
    public string scene;
    public string des;
    public string prefab_name;
    public uint type;
    public string effect;
    public string key_audio;
    public string boss_action;
    public List<string> sceneChangeNames;

    public decimal left_perfect_range;
    public decimal left_great_range;
    public decimal right_perfect_range;
    public decimal right_great_range;

    public int damage;
    public int pathway;
    public int speed;
    public int score;
    public int fever;

    public bool missCombo;
    public bool addCombo;
    public bool jumpNote;
    public bool isShowPlayEffect;
}
