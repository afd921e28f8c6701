/*
 * Reads the common key set and then the input component's own set each poll, and adds each
 * binding's press and hold to one shared InputState.
 */
using CloneDash.Common.Game;
using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Engine;
using Nucleus.Types;

namespace CloneDash.Game.Input;

/// <summary>
/// Reads Nucleus key bindings. The "common" set plus the input component's own set
/// (if it has one), into an event driven <see cref="InputState"/>.
/// </summary>
public class BindInput : IInputReceiver
{
    /// <summary>
    /// Binds is read again on every poll, so a set assigned after construction is still used.
    /// </summary>
    private InputComponent inputComponent;
    private readonly KeyBindSet common;

    /// <summary>
    /// Creates a BindInput
    /// </summary>
    public BindInput(InputComponent input)
    {
        this.inputComponent = input;
        this.common = Key.GetSet("common");
    }

    /// <inheritdoc />
    public void Poll(FrameState frameState, ref InputState inputState, InputAction? actionFilter = null)
    {
        // Both sets add into the same counts; an action bound in both gets a count from each.
        Poll(common, frameState, ref inputState, actionFilter);

        if (inputComponent.Binds != null)
        {
            Poll(inputComponent.Binds, frameState, ref inputState, actionFilter);
        }
    }

    private static void Poll(KeyBindSet binds, FrameState frameState, ref InputState inputState, InputAction? actionFilter)
    {
        foreach (ActionBinding binding in binds.Actions)
        {
            // Slots from ACTION_SLOTS upward would index past InputState's counts, so those
            // bindings are skipped.
            if (binding.Action >= InputState.ACTION_SLOTS)
            {
                continue;
            }
            // With a filter, only bindings for its slot are polled; a null filter polls every
            // binding.
            if (actionFilter?.Slot is { } slot && slot != binding.Action)
            {
                continue;
            }
            var action = new InputAction(binding.Action);
            if (binding.Button.IsMouseCode())
            {
                // Each binding adds 0 or 1, so two held keys for one action give a held count of
                // 2.
                inputState.Click(action, frameState.Mouse.Clicked(binding.Button) ? 1 : 0);
                inputState.Hold(action, frameState.Mouse.Held(binding.Button) ? 1 : 0);
            }
            else
            {
                inputState.Click(action, frameState.Keyboard.WasKeyPressed(binding.Button) ? 1 : 0);
                inputState.Hold(action, frameState.Keyboard.IsKeyDown(binding.Button) ? 1 : 0);
            }
        }
    }
}
