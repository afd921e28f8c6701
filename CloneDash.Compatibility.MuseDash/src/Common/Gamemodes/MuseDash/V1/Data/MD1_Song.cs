/*
 * A song of the installed Muse Dash, as the song store lists it: its album record, its base name
 * (the chart name without "_map", which md1level takes) and its charts by difficulty.
 */
using CloneDash.Charts;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public class MD1_Song : ModDescriptor, ISong
{
    public readonly AlbumConfigData Info;
    public readonly string BaseName;
    private readonly SongMetadata metadata;

    public MD1_Song(AlbumConfigData info)
    {
        Info = info;
        BaseName = info.NoteJson.EndsWith("_map", StringComparison.Ordinal) ? info.NoteJson[..^4] : info.NoteJson;
        metadata = new(info.Name);
    }

    public override string GetName() => Info.Name;
    public override string GetID() => BaseName;
    public override ICloneDashModProvider GetProvider() => ChartMod.Instance.GetProviderByID(MuseDash1SongProvider.ID);

    public SongMetadata FetchMetadata() => metadata;

    /// <summary>The chart of difficulty 1..5, or null when the song has none.</summary>
    public MD1_SongChart? GetSheet(int difficulty)
        => Info.GetLevel(difficulty) is string level ? new MD1_SongChart(this, difficulty, level) : null;

    public IEnumerable<ISongChart> GetCharts()
    {
        for (int difficulty = 1; difficulty <= 5; difficulty++)
            if (GetSheet(difficulty) is MD1_SongChart chart)
                yield return chart;
    }
}
