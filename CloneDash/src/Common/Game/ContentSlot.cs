using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Nucleus;
using Nucleus.Commands;

namespace CloneDash.Common.Game;

#pragma warning disable neb0031, neb0008
/// <summary>
/// Raised when a required slot can't be filled.
/// </summary>
public class ContentSlotException : Exception
{
    public ContentSlotException(string message) : base(message)
    {
    }
}

/// <summary>
/// A place for content, that is filled from the first source whose content can be used in it.
/// Only ever holds content that really fits the slot's type.
/// </summary>
/// <typeparam name="T">The type the slot holds.</typeparam>
public sealed class ContentSlot<T>
    where T : class
{
    /// <summary>
    /// The content in the slot.
    /// </summary>
    public T Value { get; private set; }

    /// <summary>
    /// Raised whenever the content changes, with the old and new content.
    /// </summary>
    public event Action<T, T> Changed;

    public ContentSlot(RhythmGameLevel level)
    {
        this.level = level;
        sources = new();
    }

    /// <summary>
    /// Checks whether the slot would be filled properly,
    /// and gives an error message when it wouldn't.
    /// </summary>
    public string Check()
    {
        // Remembers the first source that existed but couldn't fit, so the error can name it.
        IContentSource named = null;
        foreach (Func<IContentSource> find in sources)
        {
            IContentSource source = find();
            if (source is null)
                continue;
            // One fitting source is enough, because Resolve would take it.
            if (Plan(source, out _))
                return null;
            named ??= source;
        }
        // A default or an optional slot never reports a problem, even when no source fits.
        if (fallback != null || !required)
            return null;
        if (named is null)
            return $"Nothing could fill the {typeof(T).Name} slot.";
        return $"{named.GetName()} is from {named.GetGamemode().GetName()}, and there's no adapter that lets it be used here.";
    }

    /// <summary>
    /// Content that's used when no source provides something that fits.
    /// </summary>
    public ContentSlot<T> Default(Func<T> factory)
    {
        fallback = factory;
        return this;
    }

    /// <summary>
    /// Adds a place to look for content. Sources are checked in the order they're added.
    /// </summary>
    public ContentSlot<T> From(Func<IContentSource> source)
    {
        sources.Add(source);
        return this;
    }

    /// <summary>
    /// Fails with a clear message when nothing fits.
    /// </summary>
    public ContentSlot<T> Required()
    {
        required = true;
        return this;
    }

    /// <summary>
    /// Fills the slot. Should run after the parts it draws its content from.
    /// </summary>
    public void Resolve()
    {
        foreach (Func<IContentSource> find in sources)
        {
            // A source lookup returning null is skipped, as in Check.
            if (TryCreate(find(), out T value))
            {
                Set(value);
                return;
            }
        }
        if (fallback != null)
        {
            Set(fallback());
            return;
        }
        // If nothing fits, no default is set and the slot isn't required, then Value stays null
        // and Changed is not raised.
        if (required)
            throw new ContentSlotException($"Nothing could fill the {typeof(T).Name} slot.");
    }

    /// <summary>
    /// Sets the content by hand, for when the content is chosen after the level has been made.
    /// </summary>
    public void Set(T value)
    {
        // Changed fires even when the new value is the same as the old one.
        T old = Value;
        Value = value;
        Changed?.Invoke(old, value);
    }

    /// <summary>
    /// Tries to turn a source into something this slot holds. Anything that can be
    /// provided by a source can be made from it, even when the source isn't a
    /// <typeparamref name="T"/> itself: adapters add to the sources.
    /// </summary>
    public bool TryCreate(IContentSource source, [NotNullWhen(true)] out T value)
    {
        value = null;
        if (source is null || !Plan(source, out Type adapter))
            return false;
        // The source's own type is built first. An adapter then wraps that instance, which it
        // receives as its source content.
        object content = Create(source.GetRuntimeType(), source);
        if (adapter is null)
        {
            value = (T)content;
            return true;
        }
        Logs.Info($"Using {adapter.Name} to fit {source.GetName()} into the {typeof(T).Name} slot.");
        value = (T)Create(adapter, source, content);
        return true;
    }

    /// <summary>
    /// Creates a type, handing over any of the candidates the type wants.
    /// </summary>
    private object Create(Type type, params object[] candidates)
    {
        // Only candidates that some constructor parameter can take are passed. ActivatorUtilities
        // rejects extra arguments it can't place.
        object[] hats = candidates.Where(candidate => type.GetConstructors()
            .Any(ctor => ctor.GetParameters().Any(p => p.ParameterType.IsInstanceOfType(candidate)))).ToArray();
        // Any remaining parameters come from the level's services.
        return ActivatorUtilities.CreateInstance(level, type, hats);
    }

    /// <summary>
    /// Whether a type could actually be built from the source and the level's parts,
    /// with the source given to any parameter that takes it as the candidate.
    /// </summary>
    private bool CanConstruct(Type type, IContentSource source, Type runtimeType = null)
    {
        IServiceProviderIsService services = level.GetRequiredService<IServiceProviderIsService>();
        foreach (System.Reflection.ConstructorInfo ctor in type.GetConstructors())
        {
            // A constructor fits when every parameter is the source, the content type, has a
            // default, or is a registered service.
            if (ctor.GetParameters().All(p => p.ParameterType.IsInstanceOfType(source)
                || (runtimeType != null && p.ParameterType.IsAssignableFrom(runtimeType))
                || p.HasDefaultValue || services.IsService(p.ParameterType)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Works out what a source would give for this slot, without doing any of it:
    /// the type to build, and an adapter to put it into the slot if there is one.
    /// </summary>
    private bool Plan(IContentSource source, out Type adapter)
    {
        adapter = null;
        Type runtimeType = source.GetRuntimeType();
        // A source whose type can't be built fails here, even if an adapter exists for it.
        if (!CanConstruct(runtimeType, source))
            return false;
        // A direct fit takes priority over any adapter.
        if (typeof(T).IsAssignableFrom(runtimeType))
            return true;
        adapter = ContentAdapters.Find(runtimeType, typeof(T));
        return adapter != null && CanConstruct(adapter, source, runtimeType);
    }

    private RhythmGameLevel level;
    private readonly List<Func<IContentSource>> sources;
    private Func<T> fallback;
    private bool required;
}

/// <summary>
/// A check that the <see cref="ContentSlot{T}"/> it was made for can be filled.
/// Since it makes a slot using the parts it's given, it has to be run once the level,
/// and so everything that fills it, exists.
/// </summary>
public sealed record ContentSlotCheck(Func<RhythmGameLevel, string> Run);

/// <summary>
/// Extensions for putting a <see cref="ContentSlot{T}"/> into a gamemode.
/// </summary>
public static class ContentSlotExts
{
    /// <summary>
    /// Adds the parts needed to make a slot, and how to check the slot can be filled.
    /// At most one place per level should put content in a slot of a given type.
    /// </summary>
    public static IServiceCollection AddSlot<T>(this IServiceCollection parts, Action<ContentSlot<T>> configure)
        where T : class
    {
        // The check builds its own throwaway slot with the same configuration, so configure must
        // be callable more than once without side effects.
        parts.AddSingleton(new ContentSlotCheck(level =>
        {
            ContentSlot<T> probe = new(level);
            configure(probe);
            return probe.Check();
        }));
        return parts.AddPart(sp =>
        {
            ContentSlot<T> slot = new(sp.GetRequiredService<RhythmGameLevel>());
            configure(slot);
            // The slot is filled when the part is created, so a required slot that can't be filled
            // throws at that point.
            slot.Resolve();
            return slot;
        });
    }
}
#pragma warning restore neb0031, neb0008
