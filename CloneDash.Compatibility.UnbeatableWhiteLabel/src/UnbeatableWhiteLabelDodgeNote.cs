/*
 * Judges a note the player must move away from rather than hit. Leaving its lane inside the hit
 * window counts a dodge. Staying on the lane past the window counts a miss and destroys the note,
 * and being elsewhere when it passes counts a quiet hit. IsPast makes sure each note is scored
 * only once.
 */
using CloneDash.Unbeatable.Internal;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelDodgeNote : UnbeatableWhiteLabelNote
{
    public UnbeatableWhiteLabelDodgeNote(NoteInfo info, UnbeatableWhiteLabelNoteComponents components) : base(info, components) { }
    public override bool Killable => false;
    public override void Judge()
    {
        var player = Components.Player;

        if (WithinHitRange() && PlayerDodged())
        {
            if (IsPast)
                return;

            Components.Judge.Dodge(CurrentPathway);
            CountHitQuiet();
            IsPast = true;
            return;
        }

        if (!PastHitRange())
            return;

        if (player.Height == CurrentPathway)
        {
            if (IsPast)
                return;
            CountMiss(Judged(miss: true));
            Destroyed = true;
            return;
        }

        if (!IsPast)
        {
            CountHitQuiet();
            IsPast = true;
        }
    }

    private void CountHitQuiet()
    {
        Components.Judge.CountHit(this, Judged(false) with
        {
            TierOverride = 5,
            BonusOverride = 0
        });
    }

    /// <summary>
    /// True only on the step where the player leaves the lane: the previous height equals the lane
    /// and the current height does not.
    /// </summary>
    private bool PlayerDodged()
        => Components.Player.PreviousHeight == CurrentPathway && Components.Player.Height != CurrentPathway;
}
