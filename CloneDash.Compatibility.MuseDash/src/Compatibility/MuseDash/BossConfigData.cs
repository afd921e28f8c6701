/*
 * Holds a boss name alongside a scene name as plain fields.
 */
namespace CloneDash.Compatibility.MuseDash
{
    public class BossConfigData
    {
        public string boss_name;
        public string scene_name;
    }
}
