namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

using Common.Game;
using Game;

/// <summary>
/// Handles rules for notes being hit.
/// </summary>
public class UnbeatableWhiteLabelNoteRules(ComboComponent combo, HealthComponent health) : INoteRules<UnbeatableWhiteLabelNote>, IRhythmGameComponent
{
    private ComboComponent combo = combo;
    private const float DAMAGE = 10;
    private HealthComponent health = health;
    private const float REGAIN = 5;
    private const int SWINGS_PER_REGAIN = 5;
    public int MaxCombo { get; private set; }
    private int swingStreak;

    public bool CanAffectPlayer(UnbeatableWhiteLabelNote note)
    {
        return true;
    }

    /// <summary>
    /// Damages the player.
    /// </summary>
    /// <param name="note">The note being hit.</param>
    public void Damage(UnbeatableWhiteLabelNote note)
    {
        this.health.Damage(DAMAGE);
    }

    /// <summary>
    /// Kills the specified note.
    /// </summary>
    public void Kill(UnbeatableWhiteLabelNote note)
    {
        // A tier of 1 (BARELY) or lower neither adds to the combo nor breaks it.
        if (note.Judgement.Tier <= 1) return;
        
        this.combo.Add();
        // MaxCombo is kept here, so only Reset clears it, not a combo break.
        this.MaxCombo = Math.Max(this.MaxCombo, this.combo.Value);
    }

    /// <summary>
    /// Punishes the player for not hitting the specified note.
    /// </summary>
    public void Punish(UnbeatableWhiteLabelNote note)
    {
        this.combo.Break();
        // A missed note also drops the progress toward regaining health.
        this.swingStreak = 0;
    }

    /// <summary>
    /// Resets rules.
    /// </summary>
    public void Reset()
    {
        this.swingStreak = 0;
        this.MaxCombo = 0;
    }

    public void Reward(UnbeatableWhiteLabelNote note)
    {
    }

    /// <summary>
    /// Marks a swing.
    /// </summary>
    public void Swing()
    {
        // The streak counts up to SWINGS_PER_REGAIN first, so healing happens on every sixth swing
        // and the count then restarts.
        if (this.swingStreak < SWINGS_PER_REGAIN)
        {
            this.swingStreak++;
            return;
        }

        this.health.Heal(REGAIN);
        this.swingStreak = 0;
    }
}
