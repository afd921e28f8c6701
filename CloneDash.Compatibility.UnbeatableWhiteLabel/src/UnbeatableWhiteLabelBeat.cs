/*
 * Runs one step of the Beat character's state machine. Each state asks the player component to
 * check attacks with its own pair of flags and then advances a timer or a fall. Hold states hand
 * presses on the other lane to the quaver assist, and at rest the Beat takes over any hold note
 * the assist is carrying.
 */
using CloneDash.Common.Gamemodes.MuseDash;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelBeat : UnbeatableWhiteLabelCharacter {

    /// <summary>
    /// Advances the character by deltaTime seconds according to State; only the five listed states
    /// do anything, and any other state is ignored.
    /// </summary>
    public void Update(UnbeatableWhiteLabelPlayerComponent player, UnbeatableWhiteLabelJudgeComponent judge, float deltaTime) {
        UnbeatableWhiteLabelAssist quaver = player.Quaver;

        switch (State) {
            case UnbeatableWhiteLabelPlayerState.AtRest:
                player.CheckAttack(judge, true, true);

                // A side change snaps the character back to rest over 0.02 s once, and the flag is
                // cleared so the move is not restarted on later frames.
                if (SideChanged) {
                    MoveToRest(0.02f);
                    SideChanged = false;
                }

                // A positive StateTimer counts down. When it crosses zero the character eases to
                // rest over 0.03 s. For example, the 0.3 s set when an attack ends gives a 0.3 s
                // pause before settling.
                if (StateTimer > 0f) {
                    StateTimer -= deltaTime;

                    if (StateTimer <= 0f) {
                        MoveToRest(0.03f);
                    }
                }

                // Ownership of the hold note moves from the assist to the Beat. The assist's
                // reference is cleared so only one character holds the note, and Hold is instant
                // so the pose matches the note's lane at once.
                if (!HeldAny && quaver.HeldAny) {
                    HeldNote = quaver.HeldNote;
                    quaver.HeldNote = null;
                    Hold(HeldNote!.CurrentPathway, true);
                }
                break;

            case UnbeatableWhiteLabelPlayerState.Airborne:
                player.CheckAttack(judge, true, false);
                UpdateFalling(deltaTime);
                break;

            case UnbeatableWhiteLabelPlayerState.Attacking:
                player.CheckAttack(judge, false, true);

                if (StateTimer > 0f) {
                    StateTimer -= deltaTime;

                    if (StateTimer <= 0f) {
                        SetState(UnbeatableWhiteLabelPlayerState.AtRest, 0.3f);
                    }
                }
                break;

            case UnbeatableWhiteLabelPlayerState.AttackingWide:
                player.CheckAttack(judge, false, false);
                UpdateFalling(deltaTime);
                break;

            case UnbeatableWhiteLabelPlayerState.HoldingTop:
                // When the top hold is no longer held (no note, dead note or lane changed) and no
                // low attack lands, the character starts falling with a small upward speed of 5
                // and a timer of 0, so UpdateFalling hangs for 0.05 s first.
                if (!HeldTop) {
                    if (!player.CheckLowAttack(judge, true)) {
                        SetState(UnbeatableWhiteLabelPlayerState.Airborne, 0f);
                        FallSpeed = 5f;
                    }
                    break;
                }

                Hold(UnbeatableWhiteLabelPathways.Top);

                // While this character holds the top lane, low presses are passed to the assist.
                if (judge.PressedLow) {
                    quaver.LowAttack();
                }
                break;

            case UnbeatableWhiteLabelPlayerState.HoldingLow:
                if (!HeldLow) {
                    if (!player.CheckTopAttack(judge, true)) {
                        SetState(UnbeatableWhiteLabelPlayerState.AtRest, 0.3f);
                    }
                    break;
                }

                Hold(UnbeatableWhiteLabelPathways.Low);

                if (judge.PressedTop) {
                    quaver.TopAttack();
                }
                break;
        }
    }
}
