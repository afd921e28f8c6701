using System;

namespace CloneDash.Common.Game;

/// <summary>
/// Counts consecutive hits. Break only clears the count once it has reached MissForgiveness, so a
/// short combo survives a miss.
/// </summary>
public class ComboComponent : IRhythmGameComponent
{
    public ComboComponent(IConductor conductor)
    {
        this.conductor = conductor;
        this.LastCombo = -2000;
    }

    /// <summary>
    /// A combo below this value survives Break untouched. At 0, every Break clears the combo.
    /// </summary>
    public int MissForgiveness;
    /// <summary>
    /// When this value goes above 0, it's considered a combo.
    /// </summary>
    public int Value { get; private set; }

    /// <summary>
    /// The maximum combo reached. Isn't affected by MissForgiveness.
    /// </summary>
    public int Max { get; private set; }

    private IConductor conductor;
    private double LastCombo;
    public void Add()
    {
        Value++;
        Max = Math.Max(Max, Value);
        LastCombo = conductor.GetTime();
    }
    public void Break()
    {
        // With MissForgiveness 5, a combo of 3 survives a miss but a combo of 5 is cleared.
        if (Value < MissForgiveness)
        {
            return;
        }
        Value = 0;
    }
    public void Reset()
    {
        Value = 0;
        // LastCombo is left as it was. Only Value and Max start over.
        Max = 0;
    }
}
