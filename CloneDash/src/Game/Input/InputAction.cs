/*
 * Wraps a slot number from the Key registry as a typed action that exposes its name and its
 * held-key command. Register checks that the slot fits InputState's counts, and BindDefault maps
 * each given button to that command in a named key set.
 */
using Nucleus.Common.Input;
using Nucleus.Engine;

namespace CloneDash.Game.Input;

/// <summary>
/// Named input action, identified by its slot.
/// </summary>
public readonly record struct InputAction(int Slot)
{
    /// <summary>
    /// The command this action is bound to when a key is held, <c>+&lt;name&gt;</c>.
    /// </summary>
    public string Command => "+" + Name;

    /// <summary>
    /// The action's name.
    /// </summary>
    public string Name => Key.GetActionName(Slot);

    /// <summary>
    /// Registers an action by name. Throws if its slot doesn't fit in
    /// <see cref="InputState.ACTION_SLOTS"/>.
    /// </summary>
    public static InputAction Register(string name)
    {
        int slot = Key.RegisterAction(name);
        // InputState's counts are indexed by slot, so a slot of 32 or more throws here instead of
        // returning an action.
        return slot < InputState.ACTION_SLOTS
            ? new InputAction(slot)
            : throw new InvalidOperationException($"Input action '{name}' doesn't fit in {InputState.ACTION_SLOTS} action slots.");
    }

    /// <summary>
    /// Binds this action to buttons in a set (<c>common</c>, a mode's set, ...) as
    /// <c>+&lt;name&gt;</c> by default.
    /// </summary>
    public void BindDefault(string set, params ButtonCode[] buttons)
    {
        foreach (ButtonCode button in buttons)
        {
            // Every button gets the same command, and an empty buttons array registers nothing.
            Key.RegisterDefault(set, button, Command);
        }
    }

    /// <summary>
    /// Returns the action's name.
    /// </summary>
    public override string ToString() => Name;
}
