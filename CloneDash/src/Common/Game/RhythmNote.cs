/*
 * A note of a rhythm chart as an entity: its lanes, its times and judgement windows, and the life
 * it goes through once: hit or missed or passed, then dead; rewarding, punishing or damaging the
 * player at most once each. A mode's note class says what each of those does through its rules.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game;
using CloneDash.Settings;

using Nucleus.Entities;
using Nucleus.Types;

namespace CloneDash.Common.Game;

public abstract class RhythmNote : Entity, IScrollable
{
	protected readonly Conductor Conductor;
	protected readonly ScrollComponent Scroll;

	protected RhythmNote(Conductor conductor, ScrollComponent scroll)
	{
		Conductor = conductor;
		Scroll = scroll;
	}

	public PathwaySet Pathway;
	public EntityInteractivity Interactivity;
	public double HitTime, ShowTime, Length;
	/// <summary>The song time the note was judged at; under autoplay, its own hit time.</summary>
	public double JudgedTime;
	/// <summary>
	/// Time until the hit when the note was hit: above 0 early, below 0 late.
	/// </summary>
	public double HitPrecision;
	/// <summary>
	/// Judgement windows around the hit time, in seconds. Pre ranges lie after it (time until hit
	/// below 0), Post ranges before it; each great range holds its perfect range.
	/// </summary>
	public float PrePerfectRange, PostPerfectRange, PreGreatRange, PostGreatRange;
	/// <summary>Set by the judge before the hit that kills the note.</summary>
	public bool WasHitPerfect;

	public int Layer { get; set; }
	public double ScrollSpeed { get; set; }
	public TimeRemap? TimeRemap { get; private set; }

	public bool Dead { get; private set; }
	public bool Missed { get; private set; }
	public bool Passed { get; private set; }
	public bool KilledPerfect { get; private set; }
	public bool DidRewardPlayer { get; private set; }
	public bool DidDamagePlayer { get; private set; }
	public bool DidPunishPlayer { get; private set; }
	public int Hits { get; protected set; }

	public void SetTimeRemap(TimeRemap? remap) => TimeRemap = remap;

	public double GetJudgementHitTime() => HitTime + InputSettings.JudgementOffset;

	/// <summary>Above 0 before the hit time, below 0 after it.</summary>
	public double GetJudgementTimeUntilHit() => GetJudgementHitTime() - Conductor.Time;

	public void Kill()
	{
		if (Dead)
			return;
		Dead = true;
		KilledPerfect = WasHitPerfect;
		OnKill();
	}

	/// <summary>
	/// The player let the note through: it hits them and breaks their run.
	/// </summary>
	public void Miss()
	{
		if (Dead)
			return;
		Dead = true;
		Missed = true;
		DamagePlayer();
		PunishPlayer();
	}

	/// <summary>
	/// The player kept away from the note: it dies without harm.
	/// </summary>
	public void Pass()
	{
		if (Dead)
			return;
		Passed = true;
		Kill();
	}

	/// <summary>Ends the note as missed, with no other effect.</summary>
	protected void Die() => Dead = Missed = true;

	public void RewardPlayer()
	{
		if (DidRewardPlayer || !CanAffectPlayer())
			return;
		DidRewardPlayer = true;
		OnRewardPlayer();
	}

	public void DamagePlayer()
	{
		if (DidDamagePlayer || !CanAffectPlayer())
			return;
		DidDamagePlayer = true;
		OnDamagePlayer();
	}

	public void PunishPlayer()
	{
		if (DidPunishPlayer)
			return;
		DidPunishPlayer = true;
		OnPunishment();
	}

	public void Reset()
	{
		Dead = Missed = Passed = KilledPerfect = WasHitPerfect = false;
		DidRewardPlayer = DidDamagePlayer = DidPunishPlayer = false;
		Hits = 0;
		JudgedTime = HitPrecision = 0;
		OnReset();
	}

	public virtual void OnReset() { }

	protected abstract bool CanAffectPlayer();
	protected abstract void OnDamagePlayer();
	protected abstract void OnKill();
	protected abstract void OnPunishment();
	protected abstract void OnRewardPlayer();

	/// <summary>Ends the note with no effect, as a seek past it does.</summary>
	public void SoftKill() => Dead = true;

	/// <summary>Whether the note is drawn; its x is where it scrolls to now.</summary>
	public virtual bool VisTest(float gamewidth, float gameheight, float xPosition) => true;

	/// <summary>Where the note sits at its hit time.</summary>
	protected virtual Vector2F GetAnchorPosition() => default;

	/// <summary>The note's x at its hit time plus the offset in seconds, scrolling at ScrollSpeed.</summary>
	public double XPosFromTimeOffset(float offset = 0) => GetAnchorPosition().X + (HitTime + offset - Conductor.Time) * ScrollSpeed;
}
