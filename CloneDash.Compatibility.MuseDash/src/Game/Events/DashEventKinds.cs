/*
 * The chart events of the level's own parts: a scene change, the boss showing or hiding (read by
 * the boss component), and a boss action on a masher, which finds its masher once the enemies are
 * loaded.
 */
using CloneDash.Game.Entities;

namespace CloneDash.Game.Events;

public class SceneChange(DashEventComponents components, int arrayIdx) : DashEvent(components)
{
	public readonly int ArrayIdx = arrayIdx;

	public override void Activate() => Components.Scenes.SetScene(ArrayIdx);
}

public class BossVisibilityEvent(DashEventComponents components, bool visible) : DashEvent(components)
{
	public readonly bool Visible = visible;
}

public class BossMasher(DashEventComponents components) : DashEvent(components)
{
	public Masher? Masher { get; private set; }

	public override void Build()
		=> Masher = Components.Chart.EnemyManager.GetAll().OfType<Masher>().FirstOrDefault(masher => masher.HitTime == Time);
}
