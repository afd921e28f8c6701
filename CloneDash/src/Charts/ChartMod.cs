/*
 * Declares the chart-song mod store, and its static constructor reads Instance, so ModStores.Get
 * runs when the type is initialized.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Songs;

namespace CloneDash.Charts;

[Nucleus.MarkForStaticConstruction]
public sealed class ChartMod : ModStore<IChartSongProvider, ISong>
{
    public ChartMod() : base("Songs", "song") { }

    public static ChartMod Instance => ModStores.Get<ChartMod>();

    static ChartMod() => _ = Instance;
}
