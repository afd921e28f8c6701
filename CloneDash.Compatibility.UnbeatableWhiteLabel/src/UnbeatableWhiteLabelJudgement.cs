namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

/// <summary>
/// An Unbeatable-style judgement.
/// </summary>
/// <param name="Position">The position of the player when hitting.</param>
/// <param name="HitTime">The precise time that the note should be hit at.</param>
/// <param name="Miss">Whether the judgement indicates a miss.</param>
/// <param name="TierOverride">The override for the tier, if any.</param>
/// <param name="BonusOverride">The bonus override, if any.</param>
public readonly record struct UnbeatableWhiteLabelJudgement(
    double Position,
    double HitTime,
    bool Miss,
    int TierOverride = -1,
    double BonusOverride = -1)
{
    /// <summary>
    /// Half-width of the hit window, in seconds.
    /// </summary>
    public const double LENIENCY = 0.2;

    /// <summary>
    /// The number of tiers that exist (not including miss).
    /// </summary>
    public const int TIER_COUNT = 5;

    /// <summary>
    /// Indexed by tier: 0 is MISS and TIER_COUNT is PERFECT, so the array holds TIER_COUNT + 1
    /// entries.
    /// </summary>
    public static readonly string[] TierNames = ["MISS", "BARELY", "OKAY", "GOOD", "GREAT", "PERFECT"];

    /// <summary>
    /// Gets the base score associated with this judgement's tier.
    /// </summary>
    public double BaseScore => this.Tier / (double)TIER_COUNT;

    /// <summary>
    /// Gets the bonus score of this judgement, if any.
    /// </summary>
    public double BonusScore
    {
        get
        {
            if (this.BonusOverride == -1)
                return Math.Max(0, this.LinearScale * TIER_COUNT + 1 - TIER_COUNT) * .5;
            return this.BonusOverride;
        }
    }

    /// <summary>
    /// Whether the judgement has bonus score.
    /// </summary>
    public bool HasBonusScore => this.BonusScore > 0;

    /// <summary>
    /// The linear scale of the judgement, based on the judgement error.
    /// </summary>
    public double LinearScale => this.Miss
        ? 0
        : 1 - Math.Pow(Math.Abs(this.HitTime - this.Position) / LENIENCY, 1.5);

    /// <summary>
    /// The measured player offset in seconds. Positive values mean lateness, negative values mean prematurity.
    /// </summary>
    public double Offset => this.Position - this.HitTime;

    /// <summary>
    /// Gets the tier associated with this judgement.
    /// </summary>
    public int Tier
    {
        get
        {
            if (this.TierOverride == -1)
                return this.Miss ? 0 : (int)Math.Max(1, Math.Min(TIER_COUNT, 1 + Math.Floor(this.LinearScale * TIER_COUNT)));
            return this.TierOverride;
        }
    }

    /// <summary>
    /// Returns the worse judgement between two judgements by base score.
    /// </summary>
    /// <param name="current">The current judgement.</param>
    /// <param name="other">The other judgement.</param>
    /// <returns>The judgement.</returns>
    public static UnbeatableWhiteLabelJudgement Worst(UnbeatableWhiteLabelJudgement current,
        UnbeatableWhiteLabelJudgement other)
    {
        // On equal base score the current judgement is kept.
        return other.BaseScore < current.BaseScore ? other : current;
    }
}
