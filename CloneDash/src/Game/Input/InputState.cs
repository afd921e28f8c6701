/*
 * Holds one frame of input per action as two counts indexed by slot: how many times it was pressed
 * and how many bindings hold it. Receivers add to these counts instead of setting them. Several
 * keys for one action therefore add up, and IsHeld stays true while any of them is down.
 */
using System.Runtime.CompilerServices;

using CloneDash.Game;
using Nucleus.Types;

namespace CloneDash.Game.Input;


/// <summary>
/// One frame of named input, a count of events per action (see <see cref="Click"/>),
/// and a count of held keys per action (see <see cref="Hold"/>), filled by an
/// <see cref="IInputReceiver"/>.
/// </summary>
public struct InputState()
{
    /// <summary>
    /// Register and BindInput both check slots against this, so only slots 0 to 31 are used.
    /// </summary>
    public const int ACTION_SLOTS = 32;
    /// <summary>
    /// Times each action was pressed this frame.
    /// </summary>
    public InputActionCounts Clicked = new InputActionCounts();
    /// <summary>
    /// How many keys/buttons said each action is held, for independent device each count
    /// independently.
    /// </summary>
    public InputActionCounts HeldCount = new InputActionCounts();

    /// <summary>
    /// Times this action was pressed this frame.
    /// </summary>
    public readonly int ClickCount(InputAction action) => Clicked[action.Slot];
    /// <summary>
    /// How many keys are currently held that are bounded to the current action this frame.
    /// </summary>
    public readonly int HeldKeys(InputAction action) => HeldCount[action.Slot];
    /// <summary>
    /// Is the action currently being held?
    /// </summary>
    public readonly bool IsHeld(InputAction action) => HeldCount[action.Slot] > 0;


    /// <summary>
    /// Adds <paramref name="count"/> presses of an action for this frame.
    /// </summary>
    public void Click(InputAction action, int count = 1) => Clicked[action.Slot] += count;

    /// <summary>
    /// Registers an action being held by <paramref name="count"/> keys/buttons this frame.
    /// </summary>
    public void Hold(InputAction action, int count = 1) => HeldCount[action.Slot] += count;

    /// <summary>
    /// Resets the input data (done when a new frame has started).
    /// </summary>
    public void Reset()
    {
        // Replacing both counts clears every slot. Without a reset at the start of each frame, a
        // key held for three frames would read a held count of 3.
        Clicked = new InputActionCounts();
        HeldCount = new InputActionCounts();
    }
}
