/*
 * A Muse Dash 1 level as md1level opens it: the real gamemode builds it from a stand-in song's chart
 * through the level transitions, and it plays under a driven clock, with autoplay to a clear and
 * without input to a failure by health; a seek judges what it skips and stops at the song's end.
 */
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Game;
using CloneDash.Game.Statistics;
using Nucleus;
using Nucleus.Commands;

namespace Tests.Game;

public class Md1LevelTests
{
	internal static RhythmGameLevel Open(int difficulty, bool autoplay)
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		ConsoleSystem.Exec($"character character/musedash1/bad_girl; md1level alpha_dawn {difficulty} {(autoplay ? 1 : 0)}");
		return (RhythmGameLevel)EngineCore.Level!;
	}

	[Fact]
	public void AutoplayClearsTheChartWithAllPerfects()
	{
		RhythmGameLevel level = Open(2, autoplay: true);
		int clears = 0, fullCombos = 0;
		level.Component<GameEventManager>().Listen((ref SongClearedGameEvent e) => clears++);
		level.Component<GameEventManager>().Listen((ref FullComboGameEvent e) => fullCombos++);
		level.Frame(default, 0.05);
		Assert.Equal([0.5, 0.5, 1.25, 1.5, 2.5, 3.25, 3.5], level.Entities.OfType<DashEnemy>().Select(e => e.HitTime));

		for (int i = 0; i < 120; i++)
			level.Frame(default, 0.05);
		StatisticsData stats = level.Component<StatisticsData>();
		Assert.Equal((1, 1), (clears, fullCombos));
		Assert.True(level.Component<MusicComponent>().IsComplete);
		Assert.Equal((4, 0, 0, StatisticsGrade.SSS), (stats.Perfects, stats.Greats, stats.Misses, stats.Grade));
		Assert.True(level.Component<MuseDash1HudComponent>().UI!.ShowingVictoryScreen());
	}

	[Fact]
	public void WithoutInputTheLevelFailsByHealth()
	{
		RhythmGameLevel level = Open(3, autoplay: false);
		int deaths = 0, fails = 0, clears = 0;
		level.Component<GameEventManager>().Listen((ref PlayerDeathGameEvent e) => deaths++);
		level.Component<GameEventManager>().Listen((ref SongFailedGameEvent e) => fails++);
		level.Component<GameEventManager>().Listen((ref SongClearedGameEvent e) => clears++);
		// The second big enemy kills at 2 s; the level fails 5 s later.
		for (int i = 0; i < 150; i++)
			level.Frame(default, 0.05);
		Assert.Equal((1, 1, 0), (deaths, fails, clears));
		Assert.True(level.Component<MuseDash1RulesComponent>().IsDead());
		Assert.True(level.Component<MuseDash1HudComponent>().UI!.ShowingFailureScreen());
		Assert.Equal(3, level.Component<StatisticsData>().Misses);
	}

	[Fact]
	public void SeekJudgesTheEnemiesBeforeIt()
	{
		RhythmGameLevel level = Open(2, autoplay: false);
		level.Frame(default, 0.05);
		ConsoleSystem.Exec("musicseek 2");
		Assert.Equal(2, level.Component<Conductor>().Time, 3);
		Assert.All(level.Entities.OfType<DashEnemy>(), e => Assert.Equal(e.HitTime < 2, e.Dead));
		Assert.Equal((0, 250f), (level.Component<StatisticsData>().Misses, level.Component<HealthComponent>().Value));
		// A seek past the end stops at the song's length.
		ConsoleSystem.Exec("musicseek 60");
		Assert.Equal(4, level.Component<Conductor>().Time, 3);
	}
}
