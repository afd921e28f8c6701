/*
 * A Muse Dash 1 level's screen effects, scene effects and sounds, audio visualisation, boss and
 * Touhou mode, as md1level opens them on the stand-in install: the real gamemode builds the level
 * and it plays under a driven clock.
 */
using CloneDash;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using CloneDash.Game.Entities;
using CloneDash.MD1_Compat.Game.Events;
using CloneDash.Scenes;
using Nucleus;
using Nucleus.Commands;

namespace Tests.Game;

public class SceneEffectsTests
{
	private static RhythmGameLevel Open(string song, int difficulty, bool autoplay) => VictoryTests.Open(song, difficulty, autoplay);

	private static void PlayUntil(RhythmGameLevel level, double time)
	{
		while (level.Component<Conductor>().Time < time)
			level.Frame(default, 0.05);
	}

	[Fact]
	public void ChartEventsTriggerTheScreenEffects()
	{
		RhythmGameLevel level = Open("beta_bloom", 1, autoplay: true);
		ScreenEffectsComponent effects = level.Component<ScreenEffectsComponent>();
		// Sepia at 0.25 s eases in over 0.4 s; mosaic replaces it at 1 s.
		PlayUntil(level, 0.8);
		Assert.Equal((1d, 0d), (effects.Get<SepiaScreenEffect>().Value, effects.Get<MosaicScreenEffect>().Value));
		PlayUntil(level, 1.2);
		Assert.Equal(1d, effects.Get<MosaicScreenEffect>().Value);
		Assert.True(effects.Get<SepiaScreenEffect>().Value < 1);
		PlayUntil(level, 1.6);
		Assert.Equal((0d, 1d), (effects.Get<MosaicScreenEffect>().Target, effects.Get<ChromaticAberrationScreenEffect>().Target));
	}

	[Fact]
	public void TouhouChartPlaysInTheTouhouMode()
	{
		RhythmGameLevel level = Open("alpha_dawn", 5, autoplay: false);
		Assert.Equal(MuseDash1TouhouGamemode.UUID, level.GetGamemode().GetUniqueID().ToString());
		Assert.IsType<MuseDash1TouhouChartComponent>(level.Component<MuseDash1ChartComponent>());
		Assert.All(level.Entities.OfType<DashEnemy>().Where(e => e.Type == MuseDash1EntityType.SINGLE),
			e => Assert.Equal(EntityInteractivity.Avoid, e.Interactivity));
	}

	[Fact]
	public void StruckEnemiesPlayTheScenesHitSound()
	{
		RhythmGameLevel level = Open("beta_bloom", 1, autoplay: true);
		StringWriter output = new();
		TextWriter old = Console.Out;
		Console.SetOut(output);
		ConsoleSystem.Exec("gameevents_debug 1");
		try { PlayUntil(level, 0.7); }
		finally { Console.SetOut(old); ConsoleSystem.Exec("gameevents_debug 0"); }
		// The enemy at 0.5 s is struck alone.
		Assert.Contains("Scene sound Hit: hitsound_000", output.ToString());
		Assert.DoesNotContain("(no clip)", output.ToString());
	}

	[Fact]
	public void TheScenesHitAndPressEffectsComeFromTheInstall()
	{
		RhythmGameLevel level = Open("beta_bloom", 1, autoplay: true);
		IMuseDash1SceneInstance scene = level.Component<MuseDash1ScenesComponent>().GetActiveScene()!;
		MuseDash1ParticleEffect hit = scene.GetEnemyHitEffect(EntityVariant.Delayed, PathwayLayout.MuseDashBottom)!;
		Assert.Equal(-3.88f, hit.Transform.M41);
		Assert.NotNull(scene.GetPressEffect(PathwayLayout.MuseDashBottom, false));
		Assert.Null(scene.GetPressEffect(PathwayLayout.MuseDashBottom, true));
		// The enemy the boss throws at 2.75 s, whose strike plays that effect, is struck.
		PlayUntil(level, 2.8);
		Assert.Contains(level.Entities.OfType<DashEnemy>(), e => e.Type == MuseDash1EntityType.EnemyAttack && e.Dead);
	}

	[Fact]
	public void TheEqualizerFollowsTheMusic()
	{
		RhythmGameLevel level = Open("alpha_dawn", 1, autoplay: true);
		MuseDash1AudioVisualizationComponent visualization = level.Component<MuseDash1AudioVisualizationComponent>();
		SceneObject bar = ((MuseDash1SceneInstance)level.Component<MuseDash1ScenesComponent>().GetActiveScene()!).Root!.Transform.Children
			.First(c => c.Object.Name == "eq_bar").Object;
		Assert.Equal((0f, 0.5f), (visualization.BandBuffer.ToArray().Max(), bar.GetComponent<SceneSpriteRenderer>()!.VerticalClip));
		PlayUntil(level, 1);
		Assert.True(visualization.BandBuffer.ToArray().Max() > 0);
		// scene_01's bar is clipped to its band's share of the last band, which the stand-in beeps
		// leave silent.
		Assert.Equal(MuseDash1GCClip.MIN_SIZE, bar.GetComponent<SceneSpriteRenderer>()!.VerticalClip);
	}
}
