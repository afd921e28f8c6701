namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

using System.Runtime.CompilerServices;
using Common.Game;
using Common.Gamemodes.MuseDash;
using Game;
using Settings;
using Unbeatable.Internal;
using Nucleus.Types;

/// <summary>
/// Handles controlling judgements on hit.
/// </summary>
public partial class UnbeatableWhiteLabelJudgeComponent(
    UnbeatableWhiteLabelChartComponent chart,
    Conductor conductor,
    HealthComponent health,
    InputComponent input,
    UnbeatableWhiteLabelPlayerComponent player,
    RhythmGameLevel level,
    UnbeatableWhiteLabelNoteRules rules,
    UnbeatableWhiteLabelScoreComponent score) : IRhythmGameComponent, IRhythmGameThinker
{
    private UnbeatableWhiteLabelChartComponent chart = chart;
    private Conductor conductor = conductor;
    /// <summary>
    /// Holds the nearest hittable note for each pathway and side. It is rebuilt every frame in
    /// UpdateUpcoming.
    /// </summary>
    private readonly Dictionary<(PathwayId Pathway, Side Side), UnbeatableWhiteLabelNote> upcoming = [];
    private HealthComponent health = health;
    private InputComponent input = input;
    /// <summary>
    /// NaN marks "no previous frame", so the first Think after Reset yields a zero delta.
    /// </summary>
    private double lastPosition = double.NaN;
    private RhythmGameLevel level = level;
    private UnbeatableWhiteLabelPlayerComponent player = player;
    private UnbeatableWhiteLabelNoteRules rules = rules;
    private UnbeatableWhiteLabelScoreComponent score = score;

    public double DeltaTime { get; private set; }

    public UnbeatableWhiteLabelJudgement? LastJudgement { get; private set; }
    public double LastJudgementTime { get; private set; }
    /// <summary>
    /// Negative infinity means no miss has happened, so any elapsed-time check against it reads as
    /// long ago.
    /// </summary>
    public double LastMissTime { get; private set; } = double.NegativeInfinity;
    public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Update;
    /// <summary>
    /// Judgement time is the conductor time shifted by the user's judgement offset. All hit windows
    /// compare against this value.
    /// </summary>
    public double Position => this.conductor.Time - InputSettings.JudgementOffset;

    public bool PressedAny => this.PressedTop || this.PressedLow;

    public IReadOnlyDictionary<(PathwayId Pathway, Side Side), UnbeatableWhiteLabelNote> Upcoming => this.upcoming;
    public UnbeatableWhiteLabelDodgeNote? UpcomingDodgeLow { get; private set; }
    public UnbeatableWhiteLabelDodgeNote? UpcomingDodgeTop { get; private set; }

    public void CountHit(UnbeatableWhiteLabelNote note, UnbeatableWhiteLabelJudgement judgement)
    {
        this.Count(note, judgement);
        // Kill runs after Count, so the judgement is already set on the note when the combo rules
        // read its tier.
        note.Kill();
        note.MarkDead();
    }

    public void CountMiss(UnbeatableWhiteLabelNote note, UnbeatableWhiteLabelJudgement judgement)
    {
        this.Count(note, judgement);
        // Stored in chart position, not real time, unlike LastJudgementTime.
        this.LastMissTime = this.Position;
        note.DamagePlayer();
        note.PunishPlayer();
    }

    /// <summary>
    /// Dodges with the specified pathway.
    /// </summary>
    /// <param name="pathway">The pathway to dodge from.</param>
    public void Dodge(PathwayId pathway)
    {
        // Marks the pathway opposite to the given one as hit.
        this.player.MarkHit(UnbeatableWhiteLabelPathways.Opposite(pathway));
    }

    /// <summary>
    /// Hits with the specified pathway.
    /// </summary>
    /// <param name="pathway">The pathway to hit.</param>
    public void Hit(PathwayId pathway)
    {
        this.player.MarkHit(pathway);
        this.rules.Swing();
    }

    /// <summary>
    /// Whether the note is upcoming.
    /// </summary>
    /// <param name="note">The note to check.</param>
    /// <returns>Whether the note is upcoming.</returns>
    public bool IsUpcoming(UnbeatableWhiteLabelNote note)
    {
        var key = (note.CurrentPathway, note.Side);
        return this.upcoming.TryGetValue(key, out var value) && value == note;
    }

    /// <summary>
    /// Whether the player is already past the hit range for the specified positions.
    /// </summary>
    /// <param name="time">The time to check in seconds.</param>
    /// <returns>Whether the player is past the hit range.</returns>
    public bool PastHitRange(double time)
    {
        // The window closes LENIENCY (0.2 s) after the target time. A note at 10.0 s is past from
        // 10.2 s onward.
        return this.Position >= time + UnbeatableWhiteLabelJudgement.LENIENCY;
    }

    /// <summary>
    /// Resets the judge component in preparation for a level start.
    /// </summary>
    public void Reset()
    {
        this.upcoming.Clear();
        this.lastPosition = double.NaN;
        this.DeltaTime = 0;
        this.LastJudgement = null;
        this.LastJudgementTime = 0;
        this.LastMissTime = double.NegativeInfinity;
        this.UpcomingDodgeLow = null;
        this.UpcomingDodgeTop = null;
    }

    /// <summary>
    /// Thinks.
    /// </summary>
    /// <param name="frameState">The state of the frame.</param>
    public void Think(FrameState frameState)
    {
        var position = this.Position;
        // Clamped at zero so that a backwards jump in the conductor never produces a negative
        // delta.
        this.DeltaTime = double.IsNaN(this.lastPosition) ? 0 : Math.Max(0, position - this.lastPosition);
        this.lastPosition = position;

        // The delta is updated before this check so that lastPosition stays current while dead. No
        // notes are judged after death.
        if (this.health.Dead) return;

        this.UpdateUpcoming();

        // Upcoming must be rebuilt before the player frame and before notes judge, because both
        // read it.
        this.player.BeginFrame(this);

        for (var index = 0; index < this.chart.Active.Count; index++)
        {
            var note = this.chart.Active[index];
            // Destroyed notes may still be in Active, so they are skipped here.
            if (note.Destroyed) continue;
            note.Judge();
        }

        this.player.UpdateFrame(this, (float)this.DeltaTime);
        this.player.EndFrame();
    }

    /// <summary>
    /// Gets the type of notes that are twinned that are upcoming. If hit at the same time the error of any single note will be ignored.
    /// </summary>
    /// <returns>The type of notes that are twinned that are upcoming.</returns>
    public UnbeatableWhiteLabelTwinKind UpcomingTwins()
    {
        // Twins are only reported when no dodge is upcoming and the mid pathway on the player's
        // side is empty.
        if (this.UpcomingDodgeTop != null || this.UpcomingDodgeLow != null)
            return UnbeatableWhiteLabelTwinKind.None;

        if (this.upcoming.ContainsKey((UnbeatableWhiteLabelPathways.Mid, this.player.Side)))
            return UnbeatableWhiteLabelTwinKind.None;

        if (!this.upcoming.TryGetValue((UnbeatableWhiteLabelPathways.Top, this.player.Side), out var top) ||
            !this.upcoming.TryGetValue((UnbeatableWhiteLabelPathways.Low, this.player.Side), out var low))
            return UnbeatableWhiteLabelTwinKind.None;

        var holdTop = top is UnbeatableWhiteLabelHoldNote;
        var holdLow = low is UnbeatableWhiteLabelHoldNote;
        if (holdTop && holdLow)
            return top.HitTime != low.HitTime ? UnbeatableWhiteLabelTwinKind.None : UnbeatableWhiteLabelTwinKind.Hold;

        if (!holdTop && !holdLow && top.TargetTime == low.TargetTime)
            return UnbeatableWhiteLabelTwinKind.Twin;
        return UnbeatableWhiteLabelTwinKind.None;
    }

    /// <summary>
    /// Whether the player is in the hit range for the specified positions.
    /// </summary>
    /// <param name="time">The time to check in seconds.</param>
    /// <returns>Whether the player is in the hit range.</returns>
    public bool WithinHitRange(double time)
    {
        // True for times from 0.2 s before to just under 0.2 s after the target. A note at 10.0 s
        // counts from 9.8 s to below 10.2 s.
        return !this.PastHitRange(time) && this.Position >= time - UnbeatableWhiteLabelJudgement.LENIENCY;
    }

    /// <summary>
    /// Counts the specified note and judgement.
    /// </summary>
    /// <param name="note">The note to count.</param>
    /// <param name="judgement">The judgement to count.</param>
    private void Count(UnbeatableWhiteLabelNote note, UnbeatableWhiteLabelJudgement judgement)
    {
        // The judgement is stored on the note before scoring, so later rule calls can read its
        // tier.
        note.Judgement = judgement;

        this.score.Add(judgement);
        this.LastJudgement = judgement;
        // Recorded in real time, to match the HUD fade.
        this.LastJudgementTime = this.level.Realtime;
    }

    private void UpdateUpcoming()
    {
        this.upcoming.Clear();
        this.UpcomingDodgeLow = null;
        this.UpcomingDodgeTop = null;
        UnbeatableWhiteLabelSpamNote? spam = null;

        foreach (var note in this.chart.Active)
        {
            if (note.Destroyed)
                continue;

            if (note is UnbeatableWhiteLabelDodgeNote dodge)
            {
                // Only dodges not yet past are tracked. If several remain on one pathway, the last
                // one in Active order wins.
                if (dodge.IsPast)
                    continue;

                if (dodge.CurrentPathway == UnbeatableWhiteLabelPathways.Top)
                    this.UpcomingDodgeTop = dodge;
                else if (dodge.CurrentPathway == UnbeatableWhiteLabelPathways.Low)
                    this.UpcomingDodgeLow = dodge;
                continue;
            }

            if (note is UnbeatableWhiteLabelSpamNote spamNote)
                spam = spamNote;
            if (!note.Killable || note.Dead) continue;

            var key = (note.CurrentPathway, note.Side);
            if (!this.upcoming.TryGetValue(key, out var value))
            {
                // The first note seen for a lane is always taken, even if it is already past the
                // hit window.
                this.upcoming[key] = note;
                continue;
            }

            // A later note replaces the held one only if it is earlier and still inside or before
            // its hit window.
            if (note.TargetTime < value.TargetTime && !note.IsPast && !this.PastHitRange(note.TargetTime))
                this.upcoming[key] = note;
        }

        var keyTop = (UnbeatableWhiteLabelPathways.Top, this.player.Side);
        var keyLow = (UnbeatableWhiteLabelPathways.Low, this.player.Side);

        // A hit note that comes after an upcoming dodge on the same pathway is dropped, so the
        // dodge is dealt with first.
        if (this.UpcomingDodgeTop != null && this.upcoming.TryGetValue(keyTop, out var hitTop) &&
            this.UpcomingDodgeTop.TargetTime < hitTop.TargetTime)
            this.upcoming.Remove(keyTop);

        if (this.UpcomingDodgeLow != null && this.upcoming.TryGetValue(keyLow, out var hitLow) &&
            this.UpcomingDodgeLow.TargetTime < hitLow.TargetTime)
            this.upcoming.Remove(keyLow);

        if (spam == null)
            return;

        var spamKey = (spam.CurrentPathway, spam.Side);
        // While a press is held and a top or low note comes before the spam note, the spam note's
        // lane is cleared from upcoming.
        if (this.PressedTop && this.upcoming.TryGetValue(keyTop, out var upTop) &&
            upTop.TargetTime < spam.TargetTime)
            this.upcoming.Remove(spamKey);
        if (this.PressedLow && this.upcoming.TryGetValue(keyLow, out var upLow) &&
            upLow.TargetTime < spam.TargetTime)
            this.upcoming.Remove(spamKey);
    }
}
