/*
 * Tracks one sustained mash note at a time. Entering stores the note and fires a start event. Each
 * accepted hit fires a hit event and strikes the note on the ground pathway. Exiting fires an end
 * event, then clears the state. Hits are ignored outside mash state or once the rules report
 * death.
 */
using System.Diagnostics.CodeAnalysis;
using AssetStudio;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using Nucleus;

namespace CloneDash.Game;

public class MashComponent(
    GameEventManager events,
    PathwaysComponent pathways,
    MuseDash1RulesComponent rules
) : IRhythmGameComponent
{
    private GameEventManager _events = events;
    private PathwaysComponent _pathways = pathways;
    private MuseDash1RulesComponent _rules = rules;
    public DashEnemy? MashingEntity;

    /// <summary>
    /// The attribute lets the compiler treat MashingEntity as non-null after this flag tests true,
    /// so the Hit call needs no null check.
    /// </summary>
    [MemberNotNullWhen(true, nameof(MashingEntity))]
    public bool InMashState { [MemberNotNullWhen(true, nameof(MashingEntity))] get; [MemberNotNullWhen(true, nameof(MashingEntity))] private set; } = false;

    public void EnterMashState(DashEnemy ent)
    {
        // The event fires before the state is set, so start handlers still see InMashState as
        // false.
        _events.Fire(new MashStartGameEvent(ent));
        InMashState = true;
        MashingEntity = ent;
    }

    public void ExitMashState(bool success)
    {
        _events.Fire(new MashEndGameEvent(MashingEntity!, success));
        InMashState = false;
        MashingEntity = null;
    }

    public void Reset()
    {
        ExitMashState(false);
    }

    public void SubmitMashHit()
    {
        if (!InMashState || _rules.IsDead())
            return;

        _events.Fire(new MashHitGameEvent(MashingEntity!));
        MashingEntity.Hit(_pathways.GroundPathway, 0);
    }
}
