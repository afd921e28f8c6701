/*
 * A Muse Dash 1 chart enemy as an entity: its kind, look and rewards on top of a rhythm note, and
 * what a hit does (by default an enemy dies at its first hit and rewards the player). The kinds
 * that act otherwise (sustains, mashers, bonuses) override OnHit. The chart component creates each
 * one from its chart kind with TryCreateFromType.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Entities;
using CloneDash.Settings;
using Nucleus;
using Nucleus.Types;

namespace CloneDash.Game;

public partial class DashEnemy : RhythmNote, ITimeBasedChunkedEntry, IValidatable
{
	/// <summary>How long an enemy stays on screen past its hit time and length.</summary>
	public const double VISIBLE_AFTER_HIT = 1;

	protected readonly DashEnemyComponents Components;

	public DashEnemy(DashEnemyComponents components, MuseDash1EntityType type) : base(components.Conductor, components.Scroll)
	{
		Components = components;
		Type = type;
		Interactivity = EntityInteractivity.Press;
	}

	public MuseDash1EntityType Type { get; }
	public EntityEnterDirection EnterDirection;
	public EntityVariant Variant;
	public double Dt;
	public int Speed;
	public bool Flipped, Blood, RelatedToBoss;
	public bool Interactive = true;
	public int FeverGiven, DamageTaken, ScoreGiven, HealthGiven;
	public string BossAction = "";
	public string DebuggingInfo = "";
	/// <summary>Enemies at the same hit time on the other side, filled once the chart has loaded.</summary>
	public readonly List<DashEnemy> SameTimeNotes = [];
	/// <summary>Where the scene places the enemy: at its lane, or mirrored there once killed.</summary>
	public Vector2F Position;

	/// <summary>An enemy removed from the level is no longer valid.</summary>
	public bool IsValid() => !Removed;

	/// <summary>Enemies the boss sends come with a warning.</summary>
	public bool Warns => Variant is EntityVariant.Delayed or EntityVariant.DelayedSuper;
	public virtual bool DeathAddsToCombo => true;

	public double VisibleFrom => ShowTime;
	public double VisibleUntil => HitTime + Length + VISIBLE_AFTER_HIT;

	public double GetVisualHitTime() => HitTime + InputSettings.VisualOffset;

	/// <summary>doubleHit: the chart pairs this enemy with one on the other lane at the same time.</summary>
	public static bool TryCreateFromType(MuseDash1ChartComponent chart, RhythmGameLevel level, MuseDash1EntityType type, out DashEnemy enemy, bool doubleHit = false)
	{
		DashEnemyComponents components = level.Component<DashEnemyComponents>();
		DashEnemy? created = type switch {
			MuseDash1EntityType.SINGLE or MuseDash1EntityType.NOTE or MuseDash1EntityType.EnemyAttack when doubleHit
				=> new DoubleHitEnemy(components, type),
			MuseDash1EntityType.SINGLE or MuseDash1EntityType.NOTE or MuseDash1EntityType.EnemyAttack or MuseDash1EntityType.Triple
				=> new DashEnemy(components, type),
			MuseDash1EntityType.Ground => new DashEnemy(components, type) { Interactivity = EntityInteractivity.Avoid },
			MuseDash1EntityType.Piano => new SustainBeam(components, type),
			MuseDash1EntityType.Structure => new Masher(components, type),
			MuseDash1EntityType.HpBonus => new Health(components, type),
			MuseDash1EntityType.ScoreBonus => new Score(components, type),
			_ => null
		};
		enemy = created!;
		if (created is null)
			return false;
		level.Add(created);
		return true;
	}

	/// <summary>
	/// distance is the time until the hit time when hit: above 0 early, below 0 late.
	/// </summary>
	public void Hit(PathwayId pathway, double distance = 0)
	{
		if (Dead)
			return;
		Hits++;
		HitPrecision = distance;
		OnHit(pathway);
	}

	protected virtual void OnHit(PathwayId pathway)
	{
		Kill();
		RewardPlayer();
	}

	protected override bool CanAffectPlayer() => Components.NoteRules.CanAffectPlayer(this);
	protected override void OnDamagePlayer() => Components.NoteRules.Damage(this);
	protected override void OnKill() => Components.NoteRules.Kill(this);
	protected override void OnPunishment() => Components.NoteRules.Punish(this);

	/// <summary>A perfect kill scores in full, anything else half.</summary>
	protected override void OnRewardPlayer()
	{
		if (ScoreGiven > 0)
			Components.Rules.AddScore(KilledPerfect ? ScoreGiven : ScoreGiven / 2, this);
		Components.NoteRules.Reward(this);
	}
}
