/*
 * The victory panel: the victory canvas with its like button drawn over the level's UI, and the
 * victory screen that fills it, takes its clicks and moves on with it each frame.
 */
using CloneDash.Compatibility.Unity;
using CloneDash.Game.Statistics;
using Nucleus.UI;

namespace CloneDash.Scenes;

public class StatisticsPanel : UnityCanvasPanel
{
	private readonly MuseDash1VictoryScreen screen;

	/// <summary>The statistics alone, with no chart, best or character; Continue and Restart both close it.</summary>
	public StatisticsPanel(Element parent, StatisticsData stats, MuseDash1VictoryAssets assets, Action close)
		: this(parent, assets, new MuseDash1VictoryScreen(assets, stats, null, null, false, false, null, false, null, close, close)) { }

	public StatisticsPanel(Element parent, MuseDash1VictoryAssets assets, MuseDash1VictoryScreen screen) : base(parent, assets.Canvas!)
	{
		this.screen = screen;
		if (assets.Like != null)
			Overlays.Add(assets.Like);
		Clicked = screen.Click;
	}

	protected override void OnThink()
	{
		base.OnThink();
		screen.Update(Math.Min(Level.RealtimeDeltaF, 0.1f));
	}
}
