using Nucleus.Types;

namespace CloneDash.Game.Input;

/// <summary>
/// Something that reads input and fills an <see cref="InputState"/> frame.
/// </summary>
public interface IInputReceiver
{
    /// <summary>
    /// Fills <paramref name="inputState" /> from the current <see cref="FrameState"/>.
    /// If <paramref name="actionFilter"/> is not null, only that action slot is polled.
    /// </summary>
    void Poll(FrameState frameState, ref InputState inputState, InputAction? actionFilter = null);

    /// <summary>
    /// Whether this receiver claims gameplay input for the current frame. False by default.
    /// </summary>
    public bool ClaimsGameplayInput => false;
}
