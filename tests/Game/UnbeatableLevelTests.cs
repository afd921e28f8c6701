/*
 * An UNBEATABLE [white label] level: its gamemode (from the gamemode store) builds it from a
 * stand-in beatmap, and it plays under a driven clock, with autoplay hitting every note kind;
 * without input the judge counts each note that passes as a miss that costs health.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Compatibility.UnbeatableWhiteLabel;
using CloneDash.Game;
using Nucleus;

namespace Tests.Game;

public class UnbeatableLevelTests
{
	private static RhythmGameLevel Play(string difficulty, bool autoplay)
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		UnbeatableWhiteLabelSongChart chart = UnbeatableWhiteLabelCompatibility.BeatmapIndex.FindSong("white_noise")!.GetChart(difficulty)!;
		RhythmGameLevel level = ((RhythmGamemode)ModStores.Get<GamemodeMod>().GetDescriptorByUID(UnbeatableWhiteLabelGamemode.UUID))
			.Load(chart, new RhythmGameLoadParameters().Set("Autoplay", autoplay));
		EngineCore.LoadLevel(level);
		for (int i = 0; i < 160; i++)
			level.Frame(default, 0.05);
		return level;
	}

	[Fact]
	public void AutoplayHitsEveryNoteKind()
	{
		RhythmGameLevel level = Play("Normal", autoplay: true);
		UnbeatableWhiteLabelScoreComponent score = level.Component<UnbeatableWhiteLabelScoreComponent>();
		Assert.Equal(9, level.Entities.OfType<UnbeatableWhiteLabelNote>().Count(n => n.Dead || n.Destroyed));
		Assert.Equal((8, 0, 8), (score.HitCount, score.MissCount, score.ComboCount));
		Assert.Equal(CloneDash.Unbeatable.Internal.Side.Left, level.Component<UnbeatableWhiteLabelPlayerComponent>().Side);
		Assert.True(level.Component<ResultComponent>().Cleared);
	}

	[Fact]
	public void APassedNoteIsAMissThatCostsHealth()
	{
		RhythmGameLevel level = Play("Easy", autoplay: false);
		Assert.Equal(4, level.Component<UnbeatableWhiteLabelScoreComponent>().MissCount);
		Assert.Equal(60f, level.Component<HealthComponent>().Value);
	}
}
