/*
 * Holds what one loaded chart needs: the start scene and offset, a background override, entities,
 * events, tempo, time-signature and scene changes, and per-layer time remaps keyed by layer
 * number.
 */
using CloneDash.Common.Data;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using Nucleus;
using Nucleus.Common.Graphics;

namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public class MD1_GamemodeData
{
    public string InitialScene;
    public double StartOffset;
    public ITexture BackgroundTextureOverride;
    public float BackgroundTextureOpacity;
    public readonly List<MD1_SongChartEntity> Entities = [];
    public readonly List<MD1_SongChartEvent> Events = [];
    public readonly List<TempoChange> TempoChanges = [];
    public readonly List<TimeSignatureChange> TimeSignatureChanges = [];
    public readonly List<ChartSceneChange> SceneChanges = [];
    public readonly Dictionary<int, TimeRemap> LayerRemaps = [];

    /// <summary>
    /// Creates a new ChartTiming on every call from the current tempo and time-signature lists.
    /// </summary>
    public ChartTiming GetTiming() => new(TempoChanges, TimeSignatureChanges);

    public PathwayLayout Layout = PathwayLayout.MuseDash;
}
