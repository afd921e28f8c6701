/*
 * Base for all notes of this mode. It converts NoteInfo millisecond times to seconds and maps
 * height to a pathway. It keeps per-run state that OnReset restores, including target and pathway,
 * so a chart can replay. Range checks, hit registration and scoring go through the judge
 * component, and effects on the player go through NoteRules. Subclasses implement Judge using
 * these helpers.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Unbeatable.Internal;
using Nucleus.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public abstract class UnbeatableWhiteLabelNote : RhythmNote
{
	/// <summary>
	/// May change during play, e.g. a double note flips it; InitialPathway stays fixed for the
	/// anchor and for reset.
	/// </summary>
	public PathwayId CurrentPathway { get; protected set; }
	public double DeathTime { get; private set; }
	public bool Destroyed { get; set; }
	public NoteInfo Info { get; }
	public PathwayId InitialPathway { get; }
	public bool IsPast { get; protected set; }
	public UnbeatableWhiteLabelJudgement Judgement { get; set; }
	public virtual bool Killable => true;
	public Side Side { get; }
	public bool Spawned { get; set; }
	/// <summary>
	/// Starts at HitTime; subclasses move it to EndTime or to the playhead. Range checks use it,
	/// while Judged always measures against HitTime.
	/// </summary>
	public double TargetTime { get; protected set; }
	public virtual bool Travelling => true;

	protected UnbeatableWhiteLabelNoteComponents Components { get; }

	protected UnbeatableWhiteLabelNote(NoteInfo info, UnbeatableWhiteLabelNoteComponents components)
		: base(components.Conductor, components.Scroll)
	{
		Components = components;
		Info = info;
		Side = info.side;

		InitialPathway = UnbeatableWhiteLabelPathways.FromHeight(info.height);
		CurrentPathway = InitialPathway;

		Pathway = InitialPathway.AsSet;
		// E.g. info.time 12500 becomes 12.5 seconds.
		HitTime = info.time / 1000.0;
		TargetTime = HitTime;
		Interactivity = EntityInteractivity.Touchable;
	}

	public virtual double? GetAutoplayTime() => Dead ? null : TargetTime;

	public abstract void Judge();

	/// <summary>
	/// Stores the judge's current position as the time of death.
	/// </summary>
	public void MarkDead() => DeathTime = Components.Judge.Position;

	public override void OnReset()
	{
		CurrentPathway = InitialPathway;

		DeathTime = 0;
		Destroyed = false;
		IsPast = false;
		Judgement = default;
		Spawned = false;
		TargetTime = HitTime;
	}

	/// <summary>
	/// Drawn only between spawning and destruction.
	/// </summary>
	public override bool VisTest(float gamewidth, float gameheight, float xPosition) => Spawned && !Destroyed;

	protected void CountHit(UnbeatableWhiteLabelJudgement judgement)
		=> CountHit(judgement, CurrentPathway);

	/// <summary>
	/// Registers the pathway hit, then counts the judgement.
	/// </summary>
	protected void CountHit(UnbeatableWhiteLabelJudgement judgement, PathwayId pathway)
	{
		Components.Judge.Hit(pathway);
		Components.Judge.CountHit(this, judgement);
	}

	protected void CountMiss(UnbeatableWhiteLabelJudgement judgement) => Components.Judge.CountMiss(this, judgement);

	protected void Hit() => Components.Judge.Hit(CurrentPathway);

	/// <summary>
	/// A swing needs the judge to list this note as upcoming, a press the note's pathway accepts,
	/// and PlayerSwung.
	/// </summary>
	protected bool IsSwungAt() => Components.Judge.IsUpcoming(this) && PlayerCanHit() && PlayerSwung();

	protected UnbeatableWhiteLabelJudgement Judged(bool miss)
		=> new(Components.Judge.Position, HitTime, miss);

	protected bool PastHitRange() => Components.Judge.PastHitRange(TargetTime);

	protected bool PastHitRange(double time) => Components.Judge.PastHitRange(time);

	protected bool PlayerCanHit()
	{
		var judge = Components.Judge;

		// Mid accepts any press; PlayerSwung still requires one.
		if (CurrentPathway == UnbeatableWhiteLabelPathways.Mid)
			return true;

		if (judge.PressedLow && CurrentPathway == UnbeatableWhiteLabelPathways.Low)
			return true;

		if (judge.PressedTop && CurrentPathway == UnbeatableWhiteLabelPathways.Top)
			return true;

		return false;
	}

	/// <summary>
	/// Fails if no input is pressed or if DidHitAt reports a hit at the current pathway.
	/// </summary>
	protected bool PlayerSwung() => Components.Judge.PressedAny && !Components.Player.DidHitAt(CurrentPathway);

	protected bool WithinHitRange() => Components.Judge.WithinHitRange(TargetTime);

	protected bool WithinHitRange(double time) => Components.Judge.WithinHitRange(time);

	protected override bool CanAffectPlayer() => Components.NoteRules.CanAffectPlayer(this);

	protected override Vector2F GetAnchorPosition()
		=> new(Side.Pick(-1.9f, 1.9f), UnbeatableWhiteLabelPathways.GetPathwayY(InitialPathway));

	protected override void OnDamagePlayer() => Components.NoteRules.Damage(this);

	protected override void OnKill() => Components.NoteRules.Kill(this);

	protected override void OnPunishment() => Components.NoteRules.Punish(this);

	protected override void OnRewardPlayer() => Components.NoteRules.Reward(this);
}
