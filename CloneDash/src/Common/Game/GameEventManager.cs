using System;
using System.Threading;
using Nucleus;

namespace CloneDash.Common.Game;

/// <summary>
/// Keeps track of listeners and fires game events to them.
/// Built to be queried many times a frame, without allocating.
/// </summary>
[MarkForStaticConstruction]
public sealed class GameEventManager
{
    /// <summary>
    /// Checks every game event fire. Spammy! Don't usually want this on.
    /// </summary>
    public static readonly Nucleus.Commands.ConVar gameevents_debug = new Nucleus.Commands.ConVar("gameevents_debug", "0", Nucleus.Commands.FCvar.None, "Prints every fired game event to the console.");

    /// <summary>
    /// Shared by every manager, so a given event type keeps the same slot in every channels array.
    /// </summary>
    private static int nextTypeId;

    /// <summary>
    /// Clears every listener.
    /// </summary>
    public void Clear()
    {
        // Ids stay assigned; only the handlers are dropped.
        this.channels = Array.Empty<object>();
    }

    /// <summary>
    /// Fires a game event to every listening.
    /// </summary>
    public void Fire<T>(T ev) where T : struct, IGameEvent
    {
        this.Fire<T>(ref ev);
    }

    /// <summary>
    /// Fires a game event to every listening.
    /// </summary>
    public void Fire<T>(ref T ev) where T : struct, IGameEvent
    {
        if (gameevents_debug.GetBool())
            Logs.Print($"[game event] {typeof(T).Name}: {ev}");
        GameEventManager.Channel<T> channel = this.GetChannel<T>(false);
        if (channel == null)
            return;
        // Iterates a snapshot array, so a handler may Listen or Unlisten during a fire without
        // affecting this pass.
        foreach (GameEventHandler<T> handler in channel.Handlers)
        {
            handler(ref ev);
        }
    }

    /// <summary>
    /// Adds a new listener.
    /// </summary>
    public void Listen<T>(GameEventHandler<T> handler) where T : struct, IGameEvent
    {
        GameEventManager.Channel<T> channel = this.GetChannel<T>(true);
        // Copy-on-write: a new array is made on every change, so a fire in progress keeps its old
        // array.
        channel.Handlers = [.. channel.Handlers, handler];
    }
    /// <summary>
    /// Adds a new listener.
    /// </summary>
    public void Listen<T>(IGameEventListener<T> listener) where T : struct, IGameEvent
    {
        this.Listen<T>(listener.FireGameEvent);
    }
    
    /// <summary>
    /// Removes the first listener that matches the given one.
    /// </summary>
    public void Unlisten<T>(GameEventHandler<T> handler) where T : struct, IGameEvent
    {
        GameEventManager.Channel<T> channel = this.GetChannel<T>(false);
        if (channel == null)
            return;
        // Delegate equality applies, so passing the same method and target again finds the earlier
        // listener.
        int index = Array.IndexOf(channel.Handlers, handler);
        if (index < 0)
            return;

        channel.Handlers = [.. channel.Handlers.AsSpan(0, index), .. channel.Handlers.AsSpan(index + 1)];
    }

    /// <summary>
    /// Removes the first listener that matches the given one.
    /// </summary>
    public void Unlisten<T>(IGameEventListener<T> listener) where T : struct, IGameEvent
    {
        this.Unlisten<T>(listener.FireGameEvent);
    }
    private GameEventManager.Channel<T> GetChannel<T>(bool create) where T : struct, IGameEvent
    {
        int id = GameEventManager.TypeId<T>.Value;
        if (id >= this.channels.Length)
        {
            if (!create)
                return null;
            // The array only grows, to the highest id used so far.
            Array.Resize<object>(ref this.channels, id + 1);
        }
        object obj = this.channels[id];
        if (obj == null)
        {
            if (!create)
                return null;
            obj = (this.channels[id] = new GameEventManager.Channel<T>());
        }
        return (GameEventManager.Channel<T>)obj;
    }

    private sealed class Channel<T> where T : struct, IGameEvent
    {
        public GameEventHandler<T>[] Handlers = Array.Empty<GameEventHandler<T>>();
    }

    private static class TypeId<T> where T : struct, IGameEvent
    {
        /// <summary>
        /// Assigned once per event type, on first use. The Interlocked call keeps ids unique across
        /// threads. Subtracting 1 makes the ids start at 0.
        /// </summary>
        public static readonly int Value = Interlocked.Increment(ref GameEventManager.nextTypeId) - 1;
    }
    
    private object[] channels = Array.Empty<object>();
}
