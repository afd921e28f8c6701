/*
 * The enemy kinds that act otherwise than dying at their first hit: bonuses collected by being on
 * their lane (hearts, score notes), the double hit's pairing, sustains held to their end, mashers
 * hit over and over until their time runs out.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using Nucleus.Types;

namespace CloneDash.Game.Entities;

public class DashBonusEntity : DashEnemy
{
	public DashBonusEntity(DashEnemyComponents components, MuseDash1EntityType type) : base(components, type)
		=> Interactivity = EntityInteractivity.Free;

	public override bool DeathAddsToCombo => false;

	/// <summary>A collected bonus counts as perfect.</summary>
	protected override void OnHit(PathwayId pathway)
	{
		WasHitPerfect = true;
		base.OnHit(pathway);
	}
}

public class Health(DashEnemyComponents components, MuseDash1EntityType type) : DashBonusEntity(components, type);

public class Score(DashEnemyComponents components, MuseDash1EntityType type) : DashBonusEntity(components, type);

/// <summary>One of two enemies hit together; its partner is the other.</summary>
public class DoubleHitEnemy(DashEnemyComponents components, MuseDash1EntityType type) : DashEnemy(components, type)
{
	public DoubleHitEnemy? Partner;
}

/// <summary>
/// Held from its hit time to its end. The sustain manager holds it while the lane is held and
/// releases it, completed or not.
/// </summary>
public class SustainBeam : DashEnemy
{
	public SustainBeam(DashEnemyComponents components, MuseDash1EntityType type) : base(components, type)
		=> Interactivity = EntityInteractivity.HoldCritEffect;

	public MD1_CurvePath? Curve;
	public bool HeldState { get; private set; }

	protected override void OnHit(PathwayId pathway) => HeldState = true;

	/// <summary>
	/// A release at the end kills the sustain and rewards the player; an early one breaks the combo.
	/// </summary>
	public void Release(bool completed)
	{
		HeldState = false;
		if (completed) {
			Kill();
			RewardPlayer();
		}
		else {
			PunishPlayer();
			Die();
		}
	}

	/// <summary>Where along its curve (from its hit time) the sustain lies; null without a curve.</summary>
	public float? GetNormalizedY(double time) => Curve is null || Curve.NodeCount == 0 ? null : Curve.Evaluate(time - HitTime);

	public float GetHeldY()
	{
		var pathway = Components.Pathways.PrimaryPathway(Pathway);
		float normalized = GetNormalizedY(Conductor.Time) ?? Components.Pathways.Layout[pathway].NormalizedY;
		return Components.Scenes.GetNormalizedPosition(normalized).Y;
	}

	public override void OnReset() => HeldState = false;
}

/// <summary>
/// Hit once to start the mash, then as often as the player can until its length has run; it
/// rewards the player when it ends with any hits.
/// </summary>
public class Masher(DashEnemyComponents components, MuseDash1EntityType type) : DashEnemy(components, type)
{
	/// <summary>The quickest a masher can be hit, in seconds between hits.</summary>
	public const double MASH_HIT_INTERVAL = 0.1;

	public int MaxHits => Math.Max(1, (int)Math.Ceiling(Length / MASH_HIT_INTERVAL));

	protected override void OnHit(PathwayId pathway)
	{
		if (Hits == 1 && !Components.Mash.InMashState)
			Components.Mash.EnterMashState(this);
		if (Hits >= MaxHits)
			EndMash();
	}

	public override void Think(FrameState frameState)
	{
		if (Hits > 0 && !Dead && Conductor.Time > HitTime + Length)
			EndMash();
	}

	private void EndMash()
	{
		if (Components.Mash.MashingEntity == this)
			Components.Mash.ExitMashState(true);
		Kill();
		RewardPlayer();
	}
}
