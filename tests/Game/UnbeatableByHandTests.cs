/*
 * An UNBEATABLE [white label] level played by hand: the keys bound to the mode's lane actions,
 * pressed at the notes' times, reach the real judge as hits.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Compatibility.UnbeatableWhiteLabel;
using CloneDash.Game;
using CloneDash.Game.Input;
using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Types;

namespace Tests.Game;

public class UnbeatableByHandTests
{
	[Fact]
	public void TheBoundKeysPressedAtTheNotesHitThem()
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		UnbeatableWhiteLabelSongChart chart = UnbeatableWhiteLabelCompatibility.BeatmapIndex.FindSong("white_noise")!.GetChart("Easy")!;
		RhythmGameLevel level = ((RhythmGamemode)ModStores.Get<GamemodeMod>().GetDescriptorByUID(UnbeatableWhiteLabelGamemode.UUID))
			.Load(chart, new RhythmGameLoadParameters().Set("Autoplay", false));
		EngineCore.LoadLevel(level);

		// The Easy beatmap: Low, Top, Low, Top on the second.
		InputAction[] lanes = [UnbeatableWhiteLabelActions.Low, UnbeatableWhiteLabelActions.Top, UnbeatableWhiteLabelActions.Low, UnbeatableWhiteLabelActions.Top];
		Conductor conductor = level.Component<Conductor>();
		for (int i = 0; i < 160; i++)
		{
			int note = (int)Math.Round(conductor.Time) - 1;
			bool press = note is >= 0 and < 4 && Math.Abs(conductor.Time - (note + 1)) < 0.025;
			HashSet<ButtonCode> keys = press ? [UnbeatableWhiteLabelActions.Binds.Actions.First(b => b.Action == lanes[note].Slot).Button] : [];
			level.Frame(new FrameState { Keyboard = new KeyboardState { Pressed = keys, Down = keys } }, 0.05);
		}

		UnbeatableWhiteLabelScoreComponent score = level.Component<UnbeatableWhiteLabelScoreComponent>();
		Assert.Equal((4, 0, 4), (score.HitCount, score.MissCount, level.Component<ComboComponent>().Value));
		Assert.Equal(100f, level.Component<HealthComponent>().Value);
		Assert.True(level.Component<ResultComponent>().Cleared);
	}
}
