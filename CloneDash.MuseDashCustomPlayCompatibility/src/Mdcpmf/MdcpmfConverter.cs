/*
 * Converts a parsed MDCPMF chart into CloneDash note JSON, scene events, tempo changes and
 * per-layer time remaps, all gathered in a Result. Convert first maps the chart's scene to a
 * numbered scene and builds the tempo map. It then passes the notes through InsertBossTransitions,
 * so that each boss raid note finds the boss in the phase it needs. Each note then becomes an IBMS
 * code through GetIBMS, and FindConfig resolves that code to a note config from a Bms lookup that
 * is built on first use and shared. Notes without a code or a config are counted as dropped,
 * inexact conversions are counted as approximations, and LogReport writes both tallies out
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using CloneDash.Common.Data;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Compatibility.MuseDash;
using CloneDash.CustomAlbumsCompatibility.CustomAlbums;

namespace CloneDash.MuseDashCustomPlayCompatibility.Mdcpmf;

/// <summary>
/// MDCPMF -> CloneDash JSON converter.
///
/// Coverage: taps, holds (long/hammer/short), double rings,
/// assault/hammer, small and middle notes, gear, ghost, HP and special orbs,
/// boss-raid lanes + boss phase transitions, vfx_changescene
/// (-> scene toggle notes or SceneEvents), and the common bms_* visual events.
/// Song-level effects are ignored silently.
/// </summary>
public static class MdcpmfConverter
{
    /// <summary>
    /// Null until the first GetNoteLookup call; after that it is reused by every later conversion.
    /// </summary>
    private static Bms? noteLookup;

    /// <summary>
    /// Keys match regardless of case, and several names share a number; for example, both
    /// "scene_rain" and "scene_rainynight" give 4.
    /// </summary>
    private static readonly Dictionary<string, int> sceneNames = new(
            StringComparer.OrdinalIgnoreCase)
    {
        ["scene_space"] = 1, ["scene_spacestation"] = 1,
        ["scene_city"] = 2, ["scene_retrocity"] = 2,
        ["scene_castle"] = 3,
        ["scene_rain"] = 4, ["scene_rainynight"] = 4,
        ["scene_candy"] = 5, ["scene_candyland"] = 5,
        ["scene_oriental"] = 6,
        ["scene_groove"] = 7, ["scene_groovecoaster"] = 7,
        ["scene_touhou"] = 8, ["scene_gensokyo"] = 8,
        ["scene_djmax"] = 9,
        ["scene_miku"] = 10,
    };
    // Scene toggle note IBMS, indexed by scene number - 1.
    private static readonly string[] sceneToggleIBMS =
    {
        "1O", "1P", "1Q", "1R", "1S", "1T", "1U", "1V", "1W", "1X",
    };

    /// <returns>1..10 for known scenes; for unknown, 1 with known=false.</returns>
    public static int GetSceneIndex(string mdcpScene, out bool known)
    {
        known = true;
        if (sceneNames.TryGetValue(mdcpScene, out int n)) return n;
        // Fallback for names of the form "scene_" plus digits: at most two characters after the
        // prefix are parsed. For example, "scene_07" gives 7 and "scene_101" parses "10" and gives
        // 10. "scene_5x" fails to parse, and a bare "scene_" parses an empty span and also fails.
        if (mdcpScene.StartsWith("scene_") &&
            int.TryParse(mdcpScene.AsSpan(6,
                Math.Min(2, mdcpScene.Length - 6)), out n) &&
            n is >= 1 and <= 10) return n;
        // Unknown names still yield 1, so callers always get a value in 1..10 and can index
        // sceneToggleIBMS with it minus one.
        known = false;
        return 1;
    }

    // ---- note asset (IBMS) selection ---------------------------------------

    private static string Directional(string normal, string up,
        string down, string? inType) => inType switch
    {
        "up" => up,
        "down" => down,
        _ => normal,
    };

    /// <summary>
    /// Directional picks the second code for InType "up", the third for "down" and the first
    /// otherwise; for example, small_1 with "down" gives "03". Kinds not matched here fall through
    /// to simpleKinds, and a null result makes Convert skip the note.
    /// </summary>
    public static string? GetIBMS(MdcpmfNote note) => note.BaseKind switch
    {
        "small_1" => Directional("01", "02", "03", note.InType),
        "mid_1" => Directional("04", "05", "06", note.InType),
        "mid_2" => Directional("07", "08", "09", note.InType),
        "assault" => note.InType == "down" ? "0I" : "0C",
        "hammer" => note.InType == "up" ? "0J" : "0D",
        "double" or "double_ra" => "0E",
        "long" or "long_short" => "0F",
        "punch" or "punch_ra" => "0G",
        "boss_ra_punch" => "16",
        "boss_ra_punch_out" => "17",
        _ => simpleKinds.GetValueOrDefault(note.BaseKind),
    };

    /// <summary>
    /// Kinds whose code does not depend on InType. This table is consulted only after the explicit
    /// cases in GetIBMS have failed to match.
    /// </summary>
    private static readonly Dictionary<string, string> simpleKinds = new()
    {
        ["large_1"] = "0A",
        ["large_2"] = "0B",
        ["gear"] = "0H",
        ["ghost"] = "21",
        ["special_hp"] = "22",
        ["special_note"] = "23",
        ["bms_touhou_ppoint"] = "20",
        // boss raids
        ["boss_ra"] = "1A",
        ["boss_ra_out"] = "1B",
        ["boss_ra_atk_1"] = "11",
        ["boss_ra_atk_1_wait"] = "12",
        ["boss_ra_far_atk_1"] = "13",
        ["boss_ra_far_atk_2"] = "14",
        ["boss_ra_far_atk_3"] = "15",
        ["boss_ra_gear"] = "18",
        ["boss_ra_far_atk_1_action_start"] = "1C",
        ["boss_ra_far_atk_1_action_end"] = "1D",
        ["boss_ra_far_atk_2_action_start"] = "1E",
        ["boss_ra_far_atk_2_action_end"] = "1F",
        ["vfx_visibility_hide"] = "1J",
        ["vfx_visibility_show"] = "1K",
        ["vfx_bossvisibility_hide"] = "1L",
        ["vfx_bossvisibility_show"] = "1M",
        // visual/scene events
        ["bms_hidebg"] = "25",
        ["bms_showbg"] = "26",
        ["bms_scrollup"] = "27",
        ["bms_scrolldown"] = "28",
        ["bms_scrollend"] = "29",
        ["bms_glitch"] = "2A",
        ["bms_glitchend"] = "2B",
        ["bms_rgb"] = "2C",
        ["bms_rgbend"] = "2D",
        ["bms_darkedge"] = "2E",
        ["bms_darkedgeend"] = "2F",
        ["bms_nosignal"] = "2G",
        ["bms_nosignalend"] = "2H",
        ["bms_flare"] = "2I",
        ["bms_flareintense"] = "2J",
        ["bms_flareend"] = "2K",
        ["bms_scenepause"] = "2N",
        ["bms_scenepauseend"] = "2O",
    };

    // Intentionally ignored: not reported as dropped.
    private static readonly HashSet<string> silentKinds = new()
    {
        "effect_timing",
        "effect_scene_timing",
        "preset_beatbpm",
        "effect_common_midpointshow",
        "effect_af5_colortip",
    };

    /// <summary>
    /// Creates the Bms and runs InitNoteData only on the first call, then hands out its NoteData
    /// dictionary.
    /// </summary>
    private static Dictionary<string, NoteConfigData> GetNoteLookup()
    {
        if (noteLookup is null)
        {
            noteLookup = new Bms();
            noteLookup.InitNoteData();
        }
        return noteLookup.NoteData;
    }

    // Scene-specific config first, then the scene-independent one.
    private static NoteConfigData? FindConfig(string ibms, int pathway,
        int speed, string scene)
    {
        var lookup = GetNoteLookup();
        if (lookup.TryGetValue(Bms.GetNoteDataKey(ibms, pathway, speed, scene),
            out var config)) return config;
        // The key with scene "0" acts as the scene-independent entry. Null means neither key
        // exists, and callers then drop or skip the note.
        if (lookup.TryGetValue(Bms.GetNoteDataKey(ibms, pathway, speed, "0"),
            out config)) return config;
        return null;
    }

    // ---- conversion --------------------------------------------------------

    public class Result
    {
        /// <summary>
        /// Filled in emission order, with ids rising from 1 across the whole conversion.
        /// </summary>
        public readonly JsonArray Notes = new();
        public readonly List<SceneEvent> SceneEvents = new();
        public readonly List<TempoChange> TempoChanges = new();
        /// <summary>
        /// Replaced by Convert with the resolved scene, which also serves as the scene part of
        /// every config lookup.
        /// </summary>
        public string Scene = "scene_01";
        // layer -> (time, value) remap points
        public readonly Dictionary<int, List<(double, double)>> TimeRemaps = new();
        /// <summary>
        /// Both tallies are keyed by a reason string and count how often that reason occurred.
        /// </summary>
        public readonly Dictionary<string, int> Dropped = new();
        public readonly Dictionary<string, int> Approximated = new();

        /// <summary>
        /// GetValueOrDefault returns 0 for a new reason, so the first call stores 1.
        /// </summary>
        internal void Drop(string why) => Dropped[why] =
            Dropped.GetValueOrDefault(why) + 1;
        internal void Approximate(string why) => Approximated[why] =
            Approximated.GetValueOrDefault(why) + 1;
    }

    /// <summary>
    /// The boss state tracked while notes are scanned in order.
    /// </summary>
    private enum BossPhase { Idle, Far1, Far2 }

    // Player raid-move notes need the boss to already be in the matching far
    // attack phase; the transition note kind for each phase change.
    private static string? TransitionKind(BossPhase from, BossPhase to)
        => (from, to) switch
        {
            (BossPhase.Idle, BossPhase.Far1) => "boss_ra_far_atk_1_action_start",
            (BossPhase.Idle, BossPhase.Far2) => "boss_ra_far_atk_2_action_start",
            (BossPhase.Far1, BossPhase.Idle) => "boss_ra_far_atk_1_action_end",
            (BossPhase.Far2, BossPhase.Idle) => "boss_ra_far_atk_2_action_end",
            (BossPhase.Far1, BossPhase.Far2) => "boss_ra_atk_1_to_2",
            (BossPhase.Far2, BossPhase.Far1) => "boss_ra_atk_2_to_1",
            _ => null,
        };

    /// <summary>
    /// Null means the note places no demand on the boss phase. Far attack 3 shares the Far2 phase.
    /// </summary>
    private static BossPhase? RequiredPhase(string baseKind) => baseKind switch
    {
        "boss_ra_far_atk_1" => BossPhase.Far1,
        "boss_ra_far_atk_2" or "boss_ra_far_atk_3" => BossPhase.Far2,
        "boss_ra_punch_out" or "boss_ra_atk_1" or "boss_ra_punch"
        or "boss_ra_atk_1_wait" or "boss_ra_out" => BossPhase.Idle,
        _ => null,
    };

    /// <summary>
    /// The furthest distance, in chart time, that an inserted transition may sit before the note
    /// that needs it.
    /// </summary>
    private const double BOSS_TRANSITION_LEAD = 1;

    // Insert transitions before the note that needs them, at most
    // BOSS_TRANSITION_LEAD earlier and after the previous boss note.
    private static List<MdcpmfNote> InsertBossTransitions(
        List<MdcpmfNote> notes, Result result)
    {
        var output = new List<MdcpmfNote>(notes.Count);
        // The boss is assumed to be idle until the chart says otherwise.
        var phase = BossPhase.Idle;
        // time of the most recent boss note already emitted
        double lastBossNote = double.NegativeInfinity;
        foreach (var note in notes)
        {
            // Transition notes already in the chart update the phase before the requirement check,
            // so no duplicate transition is inserted for them.
            switch (note.BaseKind)
            {
                case "boss_ra":
                    phase = BossPhase.Idle;
                    break;
                case "boss_ra_far_atk_1_action_start":
                    phase = BossPhase.Far1;
                    break;
                case "boss_ra_far_atk_2_action_start":
                    phase = BossPhase.Far2;
                    break;
                case "boss_ra_far_atk_1_action_end":
                case "boss_ra_far_atk_2_action_end":
                    phase = BossPhase.Idle;
                    break;
                // Interphase midpoints carry the new interphase.
                case "boss_ra_atk_1_to_2":
                    phase = BossPhase.Far2;
                    break;
                case "boss_ra_atk_2_to_1":
                    phase = BossPhase.Far1;
                    break;
            }

            var required = RequiredPhase(note.BaseKind);
            if (required is BossPhase need && phase != need)
            {
                var trans = TransitionKind(phase, need);
                if (trans is not null)
                {
                    // Worked example: with the previous boss note at 10.2 and this note at 11,
                    // max(10.201, 10) places the transition at 10.201. With no earlier boss note,
                    // negative infinity makes this note.Time - 1.
                    double t = Math.Max(lastBossNote + 0.001,
                        note.Time - BOSS_TRANSITION_LEAD);
                    // Keeps the transition from landing after its note. For example, with the
                    // previous boss note at 10.9995 and this note at 11, max gives 11.0005, which
                    // is clamped to 11.
                    t = Math.Min(t, note.Time);
                    // The inserted note takes Speed and Layer from the note that needs it, and
                    // sets Kind equal to BaseKind so that Convert's Kind check recognises it.
                    output.Add(new MdcpmfNote
                    {
                        Kind = trans,
                        BaseKind = trans,
                        Time = t,
                        InType = "normal",
                        Speed = note.Speed,
                        Layer = note.Layer,
                    });
                    result.Approximate("inserted boss phase change");
                }
                // Records the phase change so that later notes needing the same phase get no
                // further transition.
                phase = need;
            }
            // Only chart notes move this mark; inserted transitions do not. Every boss_ra-prefixed
            // kind counts, including this note.
            if (note.BaseKind.StartsWith("boss_ra"))
                lastBossNote = note.Time;
            // The original note is always kept, after any transition inserted for it.
            output.Add(note);
        }
        return output;
    }

    /// <summary>
    /// objectId is post-incremented, so ids stay consecutive across every call that shares the
    /// counter. "curve" and "pathway_name" are written only when they are given.
    /// </summary>
    private static void AddNote(Result result, ref int objectId,
        decimal time, NoteConfigData config, decimal length, int pathway,
        int layer, JsonArray? curve = null, string? pathwayName = null)
    {
        var json = new JsonObject
        {
            ["id"] = objectId++,
            ["time"] = time,
            ["note_uid"] = config.uid,
            ["length"] = length,
            ["pathway"] = pathway,
            ["layer"] = layer,
            ["blood"] = false,
        };
        if (curve is not null) json["curve"] = curve;
        if (pathwayName is not null) json["pathway_name"] = pathwayName;
        result.Notes.Add(json);
    }

    private static JsonArray? CurveToJson(MdcpmfNote note)
    {
        var curve = note.Curve;
        // Returning null makes AddNote leave out the "curve" field entirely.
        if (curve is null || curve.Count == 0) return null;
        var nodes = new JsonArray();
        // The curve starts at the note's own lane, then the MDCP nodes follow.
        nodes.Add(new JsonObject
        {
            ["time"] = note.Time,
            ["value"] = note.Lane switch
            {
                MdcpmfLane.Air => 1.0,
                MdcpmfLane.Middle => 0.5,
                _ => 0.0,
            },
            ["ease"] = MD1_CurveEase.Straight.ToString(),
        });
        // For example, an Air note at 5 with one Bezier node at time 6 and value 0 yields [(5,
        // 1.0, Straight), (6, 0, MDBezier)]. Unlisted ops fall back to Straight.
        foreach (var node in curve)
        {
            var ease = node.Op switch
            {
                MdcpmfCurveOp.Bezier => MD1_CurveEase.MDBezier,
                MdcpmfCurveOp.EaseIn => MD1_CurveEase.MDEaseIn,
                MdcpmfCurveOp.EaseOut => MD1_CurveEase.MDEaseOut,
                _ => MD1_CurveEase.Straight,
            };
            nodes.Add(new JsonObject
            {
                ["time"] = node.Time,
                ["value"] = node.Value,
                ["ease"] = ease.ToString(),
            });
        }
        return nodes;
    }

    public static Result Convert(MdcpmfChart chart)
    {
        var result = new Result();
        int sceneIndex = GetSceneIndex(chart.Scene, out bool sceneKnown);
        if (!sceneKnown)
            result.Approximate(
                $"unknown scene '{chart.Scene}', using scene_01");
        // The index is formatted with two digits, so 7 becomes "scene_07".
        result.Scene = $"scene_{sceneIndex:00}";

        // tempo map: bpm steps with their accumulated position
        double ticks = 0, prevTime = 0, prevBpm = chart.BPM;
        foreach (var block in chart.BpmBlocks)
        {
            if (prevBpm > 0)
                ticks += (block.Time - prevTime) * prevBpm / 240.0;
            prevTime = block.Time;
            prevBpm = block.BPM;
            result.TempoChanges.Add(new TempoChange(
                block.Time, (int)Math.Round(ticks), block.BPM));
        }

        // The boss phase transitions are inserted before any note is converted.
        var notes = InsertBossTransitions(chart.Notes, result);

        // A single counter shared by every AddNote call in this conversion.
        int id = 1;

        foreach (var note in notes)
        {
            Interlude.Spin(null, "Reading CustomPlay chart...");
            // These midpoints are matched on Kind and map to 1G or 1H at pathway 0. When no config
            // exists, the note is skipped without being counted as dropped.
            if (note.Kind is "boss_ra_atk_1_to_2" or "boss_ra_atk_2_to_1")
            {
                // interphase midpoint; the kind defines the target interphase.
                var midCfg = FindConfig(note.Kind == "boss_ra_atk_1_to_2"
                    ? "1G" : "1H", pathway: 0,
                    speed: Math.Clamp(note.Speed + 1, 1, 3), result.Scene);
                if (midCfg is not null)
                    AddNote(result, ref id, (decimal)note.Time, midCfg,
                        0m, pathway: 0, layer: note.Layer);
                continue;
            }
            if (note.Kind == "vfx_changescene")
            {
                // the target scene is named by InType.
                int sidx = GetSceneIndex(note.InType ?? "", out bool known);
                if (!known)
                    result.Approximate(
                        $"unknown scene '{note.InType}', using scene_01");
                // Prefer the scene toggle note; fall back to a scene event.
                var sceneCfg = FindConfig(sceneToggleIBMS[sidx - 1],
                    pathway: 0, speed: 1, scene: "0");
                if (sceneCfg is not null)
                    AddNote(result, ref id, (decimal)note.Time, sceneCfg,
                        0m, pathway: 0, layer: note.Layer);
                else
                    result.SceneEvents.Add(new SceneEvent
                    {
                        time = (decimal)note.Time,
                        uid = $"SceneEvent/{sidx:00}",
                    });
                continue;
            }
            var ibms = GetIBMS(note);
            if (ibms is null)
        {
            // Kinds in silentKinds, or with any "effect_" prefix, are skipped without being
            // counted. All other unmapped kinds are counted as dropped under their full Kind.
            if (!silentKinds.Contains(note.BaseKind) &&
                !note.BaseKind.StartsWith("effect_"))
                result.Drop($"{note.Kind}");
            continue;
        }

        // The chart speed is shifted by one and clamped: 0 gives 1, 5 gives 3, and -3 gives 1.
        int speed = Math.Clamp(note.Speed + 1, 1, 3);
        decimal time = (decimal)note.Time;
        // Zero length means the note is not a hold.
        decimal length = 0;

        switch (note.BaseKind)
        {
            case "long_short":
                // no duration in MDCP: a minimal hold
                length = 0.001m;
                break;
            // The hold length is OutTime - Time; for example, 2.5 to 4.0 gives 1.5. Without an out
            // time, "long" gets the minimal 0.001 hold, while punch kinds stay at 0.
            case "long": case "punch": case "punch_ra":
            case "boss_ra_punch": case "boss_ra_punch_out":
                if (note.HasOutTime)
                    length = (decimal)(note.OutTime - note.Time);
                else if (note.BaseKind == "long")
                    length = 0.001m;
                break;
        }
        // The note is still emitted unchanged; only the approximation is counted.
        if (note.IsReverseTrack)
            result.Approximate("TODO: reverse track");
        if (note.Modifiers is not null)
            result.Approximate("TODO: note modifiers");

        switch (note.BaseKind)
        {
            // Ring pairs need both the pathway 0 and pathway 1 note.
            case "double" or "double_ra":
            {
                // Both halves must resolve, otherwise the pair is dropped once as a whole. When
                // both resolve, they receive consecutive ids at the same time.
                var inner = FindConfig(ibms, pathway: 0, speed, result.Scene);
                var outer = FindConfig(ibms, pathway: 1, speed, result.Scene);
                if (inner is null || outer is null)
                {
                    result.Drop($"{note.Kind} (no note config)");
                    break;
                }
                AddNote(result, ref id, time, inner, 0m, 0, note.Layer);
                AddNote(result, ref id, time, outer, 0m, 1, note.Layer);
                break;
            }
            default:
            {
                // Air and middle notes use pathway 1, road notes pathway 0.
                int pathway = note.Lane is MdcpmfLane.Air or MdcpmfLane.Middle
                    ? 1 : 0;
                var config = FindConfig(ibms, pathway, speed, result.Scene);
                if (config is null)
                {
                    result.Drop($"{note.Kind} (no note config for {ibms}, " +
                        $"pathway {pathway}, speed {speed})");
                    break;
                }
                // Only Middle lane notes carry a pathway name. Air notes share pathway 1 without
                // one.
                string? pathwayName = note.Lane == MdcpmfLane.Middle
                    ? "Middle" : null;
                // The curve is passed only for curve notes, and even then CurveToJson can return
                // null.
                AddNote(result, ref id, time, config, length, pathway,
                    note.Layer, note.IsCurve ? CurveToJson(note) : null,
                    pathwayName);
                break;
            }
        }
        }

        // timings -> remap points per layer
        foreach (var timing in chart.Timings)
        {
            // Timings are grouped by layer, in chart order; a list is created the first time a
            // layer appears.
            if (!result.TimeRemaps.TryGetValue(timing.Layer, out var points))
                result.TimeRemaps[timing.Layer] = points = new();
            points.Add((timing.Time, timing.Value));
        }
        return result;
    }

    /// <summary>Logs a conversion report (dropped kinds, approximations).
    /// </summary>
    public static void LogReport(Result result, string chartName)
    {
        // Writes one line per reason with its count: drops as warnings, approximations as info.
        foreach (var (why, count) in result.Dropped)
            Nucleus.Logs.Warn(
                $"CustomPlay: '{chartName}': dropped {count}x {why}");
        foreach (var (why, count) in result.Approximated)
            Nucleus.Logs.Info(
                $"CustomPlay: '{chartName}': {count}x {why}");
    }
}
