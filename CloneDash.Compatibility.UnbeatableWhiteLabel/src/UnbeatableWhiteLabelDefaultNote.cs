/*
 * Judges a regular note. Inside the hit window it waits for a swing and then counts a hit. Once
 * past the window it counts a single miss, with IsPast as the guard.
 */
using CloneDash.Unbeatable.Internal;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelDefaultNote : UnbeatableWhiteLabelNote
{
    public UnbeatableWhiteLabelDefaultNote(NoteInfo info, UnbeatableWhiteLabelNoteComponents components) : base(info, components) { }
    public override void Judge()
    {
        if (Dead)
            return;
        if (WithinHitRange())
        {
            if (!IsSwungAt())
                return;
            CountHit(Judged(false));
        }
        else if (PastHitRange() && !IsPast)
        {
            CountMiss(Judged(true));
            // The note is removed only when the player could have hit it.
            if (PlayerCanHit())
                Destroyed = true;
            IsPast = true;
        }
    }
}
