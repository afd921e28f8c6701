namespace CloneDash.Common.Game;

/// <summary>
/// Marks a structure which is an event. Listeners are grouped by the event struct's type.
/// </summary>
public interface IGameEvent
{
}

#pragma warning disable CA1000
/// <summary>
/// A fire that listeners can be added to, that will land the listener on being called.
/// </summary>
/// <typeparam name="T">A structure that marks an event.</typeparam>
public delegate void GameEventHandler<T>(ref T ev) where T : struct, IGameEvent;

/// <summary>
/// An interface which represents an event listener, used to build up <see cref="GameEventHandler{T}"/> delegates.
/// </summary>
/// <typeparam name="T">A structure that marks an event.</typeparam>
public interface IGameEventListener<T> where T : struct, IGameEvent
{
    /// <summary>
    /// The event is passed by ref, so a listener may change it and later listeners will see the
    /// change.
    /// </summary>
    void FireGameEvent(ref T ev);
}
#pragma warning restore CA1000
