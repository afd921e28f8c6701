/*
 * Songs and their charts, as the song store (ChartMod) and the gamemodes see them.
 */
using CloneDash.Common.Compatibility;

namespace CloneDash.Common.Songs;

public interface IChartSongProvider : ICloneDashModProvider<ISong>;

public interface ISong : ICloneDashModDescriptor;

public interface ISongChart
{
    public ISong GetSong();
}
