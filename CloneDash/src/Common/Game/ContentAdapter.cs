using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace CloneDash.Common.Game;

/// <summary>
/// A type that lets one content type be used where another is expected.
/// Subclass this and declare the conversion you can perform.
/// </summary>
/// <typeparam name="TFrom">The type you provide the conversion of.</typeparam>
/// <typeparam name="TTo">The type you're providing the conversion to.</typeparam>
public abstract class ContentAdapter<TFrom, TTo>
    where TFrom : class
    where TTo : class
{
    public TFrom Source { get; }
    protected ContentAdapter(TFrom source)
    {
        Source = source;
    }
}

/// <summary>
/// Holds every installed adapter, and finds the one that fits a given pair of types.
/// </summary>
public static class ContentAdapters
{
    /// <summary>
    /// Filled on first use of All and never refreshed, so assemblies loaded after that contribute
    /// no adapters.
    /// </summary>
    private static List<(Type From, Type Contract, Type Adapter)> adapters;

    /// <summary>
    /// All adapters, found by searching every assembly that is loaded.
    /// </summary>
    public static IReadOnlyList<(Type From, Type Contract, Type Adapter)> All => adapters ??= Discover();

    /// <summary>
    /// Finds the adapter that handles converting the given type into the given contract.
    /// </summary>
    public static Type Find(Type runtimeType, Type contract)
    {
        // The first match in discovery order wins. A source type matches through any base type,
        // and the contract through any adapter whose declared contract type it can hold.
        foreach ((Type from, Type existing, Type adapter) in All)
        {
            if (from.IsAssignableFrom(runtimeType) && contract.IsAssignableFrom(existing))
                return adapter;
        }
        return null;
    }

    private static List<(Type From, Type Contract, Type Adapter)> Discover()
    {
        List<(Type From, Type Contract, Type Adapter)> found = [];
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                // GetTypes can throw for assemblies with unloadable types. Those assemblies are
                // skipped whole rather than failing discovery.
                types = assembly.GetTypes();
            }
            catch
            {
                continue;
            }
            foreach (Type type in types)
            {
                // Only concrete types can be created as adapters.
                if (type.IsAbstract || type.IsInterface)
                    continue;
                Type baseType = FindBase(type);
                if (baseType is null)
                    continue;
                Type[] args = baseType.GetGenericArguments();
                // The adapter itself must be the target type, since the slot casts the adapter
                // instance straight to it.
                if (!args[1].IsAssignableFrom(type))
                {
                    Nucleus.Logs.Warn($"Content adapter {type.Name} doesn't implement {args[1].Name}, so it can't be used.");
                    continue;
                }
                found.Add((args[0], args[1], type));
            }
        }
        return found;
    }

    private static Type FindBase(Type type)
    {
        // Walks the whole base chain, so an adapter may derive from another subclass of
        // ContentAdapter.
        for (Type current = type.BaseType; current != null; current = current.BaseType)
        {
            if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(ContentAdapter<,>))
                return current;
        }
        return null;
    }
}
