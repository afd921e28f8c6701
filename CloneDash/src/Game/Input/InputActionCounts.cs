/*
 * One count per input action slot.
 */
using System.Runtime.CompilerServices;

namespace CloneDash.Game.Input;

[InlineArray(InputState.ACTION_SLOTS)]
public struct InputActionCounts
{
    private int count;
}
