/*
 * More of MD1_SongChart: the chart as the Muse Dash 1 gamemode reads it. The stage's records are
 * joined with their note configs and become enemies, events and scene changes.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Game.Entities;

namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public partial class MD1_SongChart : ISongChart
{
    /// <summary>
    /// Builds the gamemode's chart data lazily: the first GetGamemodeData call reads the stage
    /// through GetStage, so a missing or malformed chart surfaces then, not when the chart is
    /// listed. Each stage record is matched to its note config by note_uid, and the config's type
    /// picks the output: a scene change, a boss or toggle event, an enemy from CreateEntity, or a
    /// screen effect named by the config's IBMS id. A final pass over the finished entity list
    /// marks same-time pairs on opposite lanes as doubles. Only tempo is filled in; time
    /// signatures, layer remaps and the background override keep their defaults.
    /// </summary>
    public const string SCENE_UID_PREFIX = "scene/musedash1/";
    public const string GAMEMODE_UID = "gamemode/musedash1/standard";

    /// <summary>Health a heart gives.</summary>
    public const int HEART_HEALTH = 40;

    /// <summary>
    /// Null until the first GetGamemodeData call; after that it holds the one built result for this
    /// chart object.
    /// </summary>
    private MD1_GamemodeData? data;

    /// <summary>
    /// Later calls return the same object, so anything a caller adds to its lists stays for the
    /// next reader.
    /// </summary>
    public object GetGamemodeData() => data ??= BuildGamemodeData();

    /// <summary>A Touhou chart plays in the Touhou mode, the others in the standard one.</summary>
    public IGamemodeDescriptor GetGamemode() => ModStores.Get<GamemodeMod>().GetDescriptorByUID(
        Difficulty == (int)MuseDashDifficulty.Touhou ? CloneDash.Game.MuseDash1TouhouGamemode.UUID : GAMEMODE_UID);

    /// <summary>Seconds an enemy of note speed 1, 2 or 3 is on screen before its hit time.</summary>
    private static double GetDt(int speed) => speed switch { 1 => 1.5, 3 => 0.75, _ => 1.0 };

    /// <summary>
    /// "_up" is checked first, so a prefab name holding both "_up" and "_down" enters from above; a
    /// name with neither enters normally.
    /// </summary>
    private static EntityEnterDirection GetDirection(NoteConfigData note)
        => note.prefab_name.Contains("_up", StringComparison.Ordinal) ? EntityEnterDirection.Up
        : note.prefab_name.Contains("_down", StringComparison.Ordinal) ? EntityEnterDirection.Down
        : EntityEnterDirection.Normal;

    private MD1_GamemodeData BuildGamemodeData()
    {
        StageInfo stage = GetStage();
        // Scene is optional in the album record; a record without one leaves just the prefix here.
        MD1_GamemodeData result = new()
        {
            InitialScene = SCENE_UID_PREFIX + Song.Info.Scene,
            StartOffset = (double)stage.delay,
        };
        // The chart's timing is a single tempo at time 0 taken from the album BPM, so this list
        // has one entry.
        result.TempoChanges.AddRange(GetTiming().TempoChanges);

        foreach (MusicConfigData record in stage.musicDatas)
        {
            // A record whose note config is missing is logged and dropped; the remaining records
            // still load.
            if (!MuseDash1Compatibility.Notes.TryGetValue(record.note_uid, out NoteConfigData? note))
            {
                Nucleus.Logs.Warn($"Muse Dash 1: {Song.BaseName}: no note config '{record.note_uid}'.");
                continue;
            }

            double time = (double)record.time;
            switch ((NoteType)note.type)
            {
                case NoteType.SceneChange:
                    // The scene name serves both as the UID suffix and as the change's value.
                    result.SceneChanges.Add(new ChartSceneChange { SceneUID = SCENE_UID_PREFIX + note.scene, Time = time, Value = note.scene });
                    break;
                case NoteType.Boss:
                    result.Events.Add(new MD1_SongChartEvent { Type = EventType.BossAction, Time = time, Length = (double)record.length, BossAction = note.boss_action });
                    break;
                // These eight on/off markers carry no length; GetEventType turns each into its
                // event.
                case NoteType.AutoOn or NoteType.AutoOff or NoteType.DisappearOn or NoteType.DisappearOff
                    or NoteType.DisappearBossOn or NoteType.DisappearBossOff or NoteType.SceneHideOn or NoteType.SceneHideOff:
                    result.Events.Add(new MD1_SongChartEvent { Type = GetEventType((NoteType)note.type), Time = time });
                    break;
                default:
                    // Only types GetEntityType maps become enemies. A null ibms_id is looked up as
                    // an empty key, which the table lacks, so such a record is dropped without a
                    // warning.
                    if (GetEntityType((NoteType)note.type) is not MuseDash1EntityType type)
                    {
                        // A note of no kind of its own may be a screen-effect event, named by its IBMS id.
                        if (ScreenEffectEvents.TryGetValue(note.ibms_id ?? "", out EventType effect))
                            result.Events.Add(new MD1_SongChartEvent { Type = effect, Time = time, Length = (double)record.length });
                        break;
                    }
                    // The entity is added before the masher check, so a boss masher exists both as
                    // an enemy and as a BossMasher event of the same length.
                    MD1_SongChartEntity entity = CreateEntity(type, record, note);
                    result.Entities.Add(entity);
                    // A masher the boss holds is mashed on the boss.
                    if (type == MuseDash1EntityType.Structure && entity.RelatedToBoss)
                        result.Events.Add(new MD1_SongChartEvent { Type = EventType.BossMasher, Time = time, Length = entity.Length, BossAction = note.boss_action });
                    break;
            }
        }
        // Enemies hit once that meet one on the other lane at the same time make a double.
        foreach (MD1_SongChartEntity entity in result.Entities)
            entity.DoubleHit = IsHitOnce(entity) && result.Entities.Any(other => IsHitOnce(other) && other.HitTime == entity.HitTime && other.Pathway != entity.Pathway);
        return result;
    }

    /// <summary>
    /// The screen-effect events by the IBMS id of their note config: the custom-chart converter's
    /// visual events (scroll, glitch, rgb, dark edge, no signal, flare, scene pause) and the others after them.
    /// </summary>
    private static readonly Dictionary<string, EventType> ScreenEffectEvents = new()
    {
        ["27"] = EventType.ScreenScrollUp, ["28"] = EventType.ScreenScrollDown, ["29"] = EventType.ScreenScrollOff,
        ["2A"] = EventType.MosaicOn, ["2B"] = EventType.MosaicOff,
        ["2C"] = EventType.ChromaticAberrationOn, ["2D"] = EventType.ChromaticAberrationOff,
        ["2E"] = EventType.VignetteOn, ["2F"] = EventType.VignetteOff,
        ["2G"] = EventType.TVStaticOn, ["2H"] = EventType.TVStaticOff,
        ["2I"] = EventType.FlashbangStart, ["2J"] = EventType.FlashbangHigh, ["2K"] = EventType.FlashbangEnd,
        ["2N"] = EventType.BackgroundFreezeOn, ["2O"] = EventType.BackgroundFreezeOff,
        ["30"] = EventType.SepiaOn, ["31"] = EventType.SepiaOff,
        ["32"] = EventType.ScanlinesOn, ["33"] = EventType.ScanlinesOff,
        ["34"] = EventType.FilmGrainOn, ["35"] = EventType.FilmGrainOff,
        ["36"] = EventType.InvertedVignetteOn, ["37"] = EventType.InvertedVignetteOff,
        ["38"] = EventType.FocusLinesWhite, ["39"] = EventType.FocusLinesBlack, ["3A"] = EventType.FocusLinesOff,
        ["3B"] = EventType.NoteFreezeOn, ["3C"] = EventType.NoteFreezeOff,
        ["3D"] = EventType.FlashbangWhite, ["3E"] = EventType.FlashbangBlack, ["3F"] = EventType.FlashbangRed,
        ["3G"] = EventType.FlashbangGreen, ["3H"] = EventType.FlashbangBlue, ["3I"] = EventType.FlashbangCyan,
        ["3J"] = EventType.FlashbangMagenta, ["3K"] = EventType.FlashbangYellow,
    };

    /// <summary>
    /// Singles, NOTE enemies and boss-thrown enemies count as hit once; mashers, pianos, ground
    /// enemies and bonuses never pair. The pairing pass compares HitTime exactly and tests every
    /// entity against every other: two SINGLEs at 12.5 on the bottom and top lanes are both
    /// doubles, two on the same lane are not.
    /// </summary>
    private static bool IsHitOnce(MD1_SongChartEntity entity)
        => entity.Type is MuseDash1EntityType.SINGLE or MuseDash1EntityType.NOTE or MuseDash1EntityType.EnemyAttack;

    /// <summary>
    /// Types not listed give null, which sends the record to the screen-effect table instead of the
    /// enemy list.
    /// </summary>
    private static MuseDash1EntityType? GetEntityType(NoteType type) => type switch
    {
        NoteType.Monster => MuseDash1EntityType.SINGLE,
        NoteType.Block => MuseDash1EntityType.Ground,
        NoteType.Press => MuseDash1EntityType.Piano,
        NoteType.Hide => MuseDash1EntityType.NOTE,
        NoteType.Hp => MuseDash1EntityType.HpBonus,
        NoteType.Music => MuseDash1EntityType.ScoreBonus,
        NoteType.Mul => MuseDash1EntityType.Structure,
        _ => null
    };

    /// <summary>
    /// Called only for the eight toggle types, so the default stands for SceneHideOff; any other
    /// type passed in would also become BackgroundShow.
    /// </summary>
    private static EventType GetEventType(NoteType type) => type switch
    {
        NoteType.AutoOn => EventType.AutoPlayOn,
        NoteType.AutoOff => EventType.AutoPlayOff,
        NoteType.DisappearOn => EventType.NotesHide,
        NoteType.DisappearOff => EventType.NotesShow,
        NoteType.DisappearBossOn => EventType.BossHide,
        NoteType.DisappearBossOff => EventType.BossShow,
        NoteType.SceneHideOn => EventType.BackgroundHide,
        _ => EventType.BackgroundShow
    };

    private MD1_SongChartEntity CreateEntity(MuseDash1EntityType type, MusicConfigData record, NoteConfigData note)
    {
        // Speed 1 gives dt 1.5, so a hit at 10.0 shows at 8.5; speed 3 gives 0.75 and shows at
        // 9.25; every other speed, 0 included, gives 1.0.
        double time = (double)record.time, dt = GetDt(note.speed);
        // A boss action other than "" or "0" ties the enemy to the boss: a SINGLE becomes
        // EnemyAttack, the variant becomes Delayed, and a Structure also yields a BossMasher event
        // in BuildGamemodeData.
        bool boss = note.boss_action is not ("" or "0");
        return new MD1_SongChartEntity
        {
            // An enemy the boss throws or holds is of the boss's kind.
            Type = boss && type == MuseDash1EntityType.SINGLE ? MuseDash1EntityType.EnemyAttack : type,
            Variant = boss ? EntityVariant.Delayed : EntityVariant.Normal,
            // The chart's lane 0 is the road, 1 the air.
            Pathway = (record.pathway == 0 ? PathwayLayout.MuseDashBottom : PathwayLayout.MuseDashTop).AsSet,
            EnterDirection = GetDirection(note),
            Layer = record.layer,
            Blood = record.blood,
            HitTime = time,
            ShowTime = time - dt,
            Length = (double)record.length,
            Speed = note.speed,
            Dt = dt,
            Curve = record.curve,
            LeftGreatRange = (double)note.left_great_range,
            LeftPerfectRange = (double)note.left_perfect_range,
            RightGreatRange = (double)note.right_great_range,
            RightPerfectRange = (double)note.right_perfect_range,
            Fever = note.fever,
            Damage = note.damage,
            Score = note.score,
            Health = type == MuseDash1EntityType.HpBonus ? HEART_HEALTH : 0,
            RelatedToBoss = boss,
            BossAction = note.boss_action,
            DebuggingInfo = $"{Song.BaseName}#{record.id} {note.uid} ({note.des})",
        };
    }
}
