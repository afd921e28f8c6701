/*
 * Applies scoring, fever and damage rules on top of the combo, health, fever and score components.
 * Each change passes through an optional quirk modifier that sees a snapshot of game state and may
 * rewrite the amount by reference. The constructor ties conductor seeking, input polling and the
 * failed result to IsDead and routes pause requests through GuardPause, so under the current
 * quirks death stops all of these.
 */
using System;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash;
using Nucleus;
using Nucleus.Types;

namespace CloneDash.Game;

public class MuseDash1RulesComponent : IRhythmGameThinker {
	public readonly ComboComponent Combo;
	public readonly Conductor Conductor;
	public readonly FeverComponent Fever;
	public readonly HealthComponent Health;
	public readonly InputComponent Input;
	public readonly ResultComponent Results;
	public readonly ScoreComponent Score;

	private readonly GameEventManager events;
	private readonly RhythmGameLevel level;
	private readonly MuseDash1GameplayQuirksComponent quirks;

	public MuseDash1RulesComponent(ComboComponent combo, Conductor conductor, GameEventManager events,
		FeverComponent fever, HealthComponent health, InputComponent input, RhythmGameLevel level,
		MuseDash1GameplayQuirksComponent quirks, ResultComponent results, ScoreComponent score) {
		Combo = combo;
		Conductor = conductor;
		Fever = fever;
		Health = health;
		Input = input;
		Results = results;
		Score = score;
		this.events = events;
		this.level = level;
		this.quirks = quirks;
		Conductor.CanSeek = () => !IsDead();
		input.CanPoll = () => !IsDead();
		results.IsFailed = () => { return IsDead(); };
		events.Listen<PauseRequestGameEvent>(GuardPause);
	}

	public ref MuseDash1GameplayQuirks Quirks => ref quirks.Value;

	public void AddFever(float fever, DashEnemy responsible = null, double? time = null) {
		// Fever is ignored when it is already active at the given time, which defaults to the
		// conductor's current time.
		double realTime = time ?? Conductor.Time;
		if(Fever.IsActiveAt(realTime))
			return;

		double ffever = fever;
		if(Quirks.FeverModifier is not null) {
			var snapshot = ProduceSnapshot(responsible);
			Quirks.FeverModifier(ref snapshot, ref ffever);
		}

		fever = (float)ffever;
		Fever.Add(fever, realTime);
	}

	public bool InFeverAt(double time) => Fever.IsActiveAt(time);

	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Judge;

	/// <summary>With manual fever, the Fever action lets a full gauge loose.</summary>
	public void Think(FrameState frameState) {
		if (Fever.Manual && Input.State.ClickCount(MuseDashActions.Fever) > 0)
			Fever.TryEnter();
	}
	
	public void AddScore(int score, DashEnemy responsible = null) {
		double fscore = score;

		if(responsible is not null && responsible.Type != MuseDash1EntityType.UNKNOWN)
			fscore *= Quirks.ScoreMultipliers[responsible.Type.GetBit()];

		if(Quirks.ScoreModifier is not null) {
			var snapshot = ProduceSnapshot(responsible);
			Quirks.ScoreModifier(ref snapshot, ref fscore);
		}
		
		score = (int)(float)fscore;
		
		// The double is narrowed to float and then truncated to int, so 150.9 adds 150.
		Score.Add((int)(float)fscore);
		events.Fire<ScoreChangedGameEvent>(new(Score.Value));
	}

	public bool BreaksAvoids() {
		return Quirks.BreaksAvoids;
	}

	public void Damage(float damage, DashEnemy responsible) {
		// A dead player takes no further damage, and neither does a player in fever while the
		// InvincibleInFever quirk is set.
		if(IsDead() || Fever.InFever && Quirks.InvincibleInFever)
			return;
		
		double fdmg = damage;
		if(Quirks.DamageModifier is not null) {
			var snapshot = ProduceSnapshot(responsible);
			Quirks.DamageModifier(ref snapshot, ref fdmg);
		}

		damage = (float)fdmg;
		
		// A negative result from the modifier is clamped to zero before it reaches fever or
		// health.
		damage = Math.Max(0, damage);
		
		if(Quirks.ConsumeFeverBeforeHealth && !Health.Invincible)
			damage -= Fever.Consume(damage);

		bool wentDead = Health.Damage(damage);
		// The combo breaks on every call that gets past the early return, even when the final
		// damage is zero.
		Combo.Break();

		events.Fire<PlayerDamagedGameEvent>(new(wentDead));
	}

	/// <summary>
	/// A dead health component counts as death only when the PlayableAfterDeath quirk is off.
	/// </summary>
	public bool IsDead() => Health.Dead && !Quirks.PlayableAfterDeath;

	public bool NeedsToHoldSustains() => !Quirks.AutoHoldsSustains;

	protected MuseDash1GameplayQuirks.GameSnapshot ProduceSnapshot(DashEnemy enemy = null,
		MuseDash1GameplayQuirks.Judgement judgement = MuseDash1GameplayQuirks.Judgement.Accurate) {
		MuseDash1GameplayQuirks.GameSnapshot snapshot = new() {
			Difficulty = level.GetSongChart().GetRatingNumber(),
			CurrentCombo = Combo.Value,
			CurrentScore = Score.Value,
			InFever = Fever.InFever,
			Health = Health.Value,
			MaxHealth = Health.Max,
			Judgement = judgement
		};

		if(enemy is not null)
			snapshot = snapshot with {
				EntityBlood = enemy.Blood ? 80 : 0,
				EntityType = enemy.Type,
				EntityWarning = enemy.Warns
			};

		return snapshot;
	}

	private void GuardPause(ref PauseRequestGameEvent ev) {
		// Menu pauses are refused once the last note is hit or while conductor time is still
		// negative, and any pause is refused while dead.
		if (ev.FromMenu)
			if (Results.LastNoteHit || Conductor.Time < 0)
				ev.Cancel = true;

		if (IsDead())
			ev.Cancel = true;
	}
}
