/*
 * Playing stand-in charts through the Muse Dash 1 gamemode: a same-time pair hit on both lanes as
 * a double, autoplay on slow frames, fever filled by a chart and let loose on the Fever key, a
 * setting typed into Preferences, a bad music speed refused, and Escape pressed again during the
 * unpause countdown.
 */
using CloneDash;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Game;
using CloneDash.Game.Entities;
using CloneDash.Game.Statistics;
using CloneDash.Menu;
using CloneDash.Settings;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Common.Input;
using Nucleus.Types;
using Nucleus.UI;

namespace Tests.Game;

public class GameplayTests
{
	/// <summary>
	/// Reuses VictoryTests' opener, so these tests open a level the same way that class does.
	/// </summary>
	private static RhythmGameLevel Open(string song, int difficulty, bool autoplay) => VictoryTests.Open(song, difficulty, autoplay);

	/// <summary>
	/// Each key is marked both held and newly pressed, as on the first frame a key goes down.
	/// </summary>
	private static FrameState Keys(params ButtonCode[] keys) => new() { Keyboard = new() { Down = [.. keys], Pressed = [.. keys] } };

	/// <summary>Thinks frames of the given length until the song time reaches time (at most 5 s more).</summary>
	private static void PlayTo(RhythmGameLevel level, double time, double frame = 0.01)
	{
		// The loop stops once the conductor is within half a frame of the target. With the default
		// 0.01 s frame and a target of 0.49, it stops at 0.485 s or later. The played counter caps
		// the driven time, so a clock that never advances still ends the loop.
		for (double played = 0; level.Component<Conductor>().Time < time - frame / 2 && played < time + 5; played += frame)
			level.Frame(default, frame);
	}

	[Fact]
	public void BothKeysTogetherHitTheSameTimePairAsADouble()
	{
		RhythmGameLevel level = Open("alpha_dawn", 2, autoplay: false);
		// Stopping at 0.49 s leaves the next 0.01 s frame, with both lanes pressed, to land on the
		// pair at 0.5 s.
		PlayTo(level, 0.49);
		level.Frame(Keys(ButtonCode.F, ButtonCode.J), 0.01);
		DoubleHitEnemy[] pair = [.. level.Entities.OfType<DoubleHitEnemy>()];
		Assert.Equal(2, pair.Length);
		// Each half of the pair must name the other as its partner.
		Assert.Equal((pair[1], pair[0]), (pair[0].Partner, pair[1].Partner));
		Assert.All(pair, e => Assert.True(e.Dead && e.KilledPerfect));
		// The double counts as two perfects, one for each half.
		Assert.Equal(2, level.Component<StatisticsData>().Perfects);
	}

	[Fact]
	public void EscapeDuringTheUnpauseCountdownStartsNoSecondOne()
	{
		RhythmGameLevel level = Open("alpha_dawn", 2, autoplay: true);
		PlayTo(level, 0.2);
		// The first Escape pauses the level, and the second starts the unpause countdown.
		level.Frame(Keys(ButtonCode.Escape), 0.01);
		level.Frame(Keys(ButtonCode.Escape), 0.01);
		// These frames drive 40 × 0.05 = 2 s of the countdown.
		for (int i = 0; i < 40; i++)
			level.Frame(default, 0.05);
		// This is the extra press that falls inside the running countdown.
		level.Frame(Keys(ButtonCode.Escape), 0.01);
		// Another 22 × 0.05 = 1.1 s brings the first countdown past its end.
		for (int i = 0; i < 22; i++)
			level.Frame(default, 0.05);
		Assert.False(level.Paused);
		// Paused again: a second countdown's timer would unpause it 3 s after the extra press.
		level.Frame(Keys(ButtonCode.Escape), 0.01);
		// These frames drive 2.5 s, so 3.6 s have passed since the extra press when the level is
		// checked.
		for (int i = 0; i < 50; i++)
			level.Frame(default, 0.05);
		Assert.True(level.Paused);
	}

	[Fact]
	public void AutoplayOnSlowFramesStillHitsEveryNotePerfect()
	{
		RhythmGameLevel level = Open("alpha_dawn", 2, autoplay: true);
		// Thirty frames of 0.19 s each drive 5.7 s, so the whole chart passes in steps wider than
		// the 0.05 s perfect window.
		for (int i = 0; i < 30; i++)
			level.Frame(default, 0.19);
		StatisticsData stats = level.Component<StatisticsData>();
		Assert.Equal((4, 0, 0), (stats.Perfects, stats.Greats, stats.Misses));
	}

	[Fact]
	public void ManualFeverWaitsForTheFeverKeyOnceTheChartFillsTheGauge()
	{
		// The setting is a global console variable, so the finally block turns it off again for
		// the other tests.
		ConsoleSystem.Exec("md1_manualfever 1");
		try {
			RhythmGameLevel level = Open("beta_bloom", 1, autoplay: false);
			FeverComponent fever = level.Component<FeverComponent>();
			PlayTo(level, 0.49);
			// This press at 0.5 s and the one at 1.0 s are the hits that fill the gauge on this
			// chart.
			level.Frame(Keys(ButtonCode.J), 0.01);
			PlayTo(level, 0.99);
			level.Frame(Keys(ButtonCode.F), 0.01);
			PlayTo(level, 1.2);
			// The gauge is full, yet fever has not started on its own.
			Assert.Equal((true, false), (fever.IsFull, fever.InFever));
			level.Frame(Keys(ButtonCode.BACKSPACE), 0.01);
			Assert.True(fever.InFever);
		}
		finally {
			ConsoleSystem.Exec("md1_manualfever 0");
		}
	}

	[Fact]
	public void PreferencesSetsATypedValueAndArchivesIt()
	{
		RhythmGameLevel level = Open("alpha_dawn", 1, autoplay: false);
		SettingsEditor editor = new(level.RootPanel) { Dock = Dock.Fill };
		// The window size gives the UI an area to lay out in. The zero-length frame after it sets
		// RenderBounds before the textbox is located.
		FrameState screen = new() { WindowWidth = 1600, WindowHeight = 900 };
		level.Frame(screen, 0);
		static List<Element> Children(Element e) { List<Element> list = []; foreach (Element child in e.GetChildren()) list.Add(child); return list; }
		// The row whose label reads snd_musicvolume is found first, and then the textbox in that
		// row.
		Textbox box = Children(Children(editor).Single(row => Children(row).OfType<Label>().Single().Text.SequenceEqual("snd_musicvolume"))).OfType<Textbox>().Single();
		Vector2F at = box.RenderBounds.Pos + box.RenderBounds.Size / 2;
		try {
			// Clicking the centre of the box focuses it, so the next frame's keys go to it.
			level.Frame(screen with { Mouse = new() { MousePos = at, Down = [ButtonCode.MouseLeft], Pressed = [ButtonCode.MouseLeft] } }, 0);
			// Backspace clears the existing text before 0.4 is typed.
			level.Frame(screen with { Mouse = new() { MousePos = at }, Keyboard = new() { Pressed = [ButtonCode.Backspace], Typed = [.. "0.4"] } }, 0);
			level.Frame(screen with { Mouse = new() { MousePos = at }, Keyboard = new() { Pressed = [ButtonCode.Enter] } }, 0);
			Assert.Equal(0.4, AudioSettings.snd_musicvolume.GetDouble());
			// The setting is archived in quoted form.
			Assert.Contains("snd_musicvolume \"0.4\"", File.ReadAllText(ConsoleSystem.ArchiveFile));
		}
		finally {
			// The finally block removes the editor and restores the global volume even when an
			// assert fails.
			editor.Remove();
			AudioSettings.snd_musicvolume.SetValue(1);
		}
	}

	[Fact]
	public void MusicSpeedThatIsNoNumberIsRefusedAndTheSongGoesOn()
	{
		RhythmGameLevel level = Open("alpha_dawn", 1, autoplay: false);
		PlayTo(level, 0.5);
		// A value that is not a number is refused and leaves the speed at 1.
		ConsoleSystem.Exec("musicspeed abc");
		PlayTo(level, 1);
		Assert.Equal(1, RhythmGameLevel.musicspeed.GetDouble());
		// The clock reaching 1 s, to one decimal place, shows the song kept playing at normal
		// speed.
		Assert.Equal(1, level.Component<Conductor>().Time, 1);
	}
}
