/*
 * One chart as the game stores it: the timed note records (their kinds are note config uids) and
 * the delay before the music starts.
 */
namespace CloneDash.Compatibility.MuseDash;

public class StageInfo
{
	public List<MusicConfigData> musicDatas = [];
	public decimal delay;
}
