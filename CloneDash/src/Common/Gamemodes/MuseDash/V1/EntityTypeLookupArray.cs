/*
 * Builds fixed eleven-slot tables indexed by an entity type's bit position, so a per-type value or
 * an allow/deny flag is read with one array index. Each builder fills its default first and then
 * writes the listed types, so a repeated type keeps its last value.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public static class MuseDash1EntityTypeExt {
    /// <summary>
    /// Slot count of every lookup table; a type whose bit position is 11 or higher falls outside
    /// it.
    /// </summary>
    public const int MAX_BITS = 11;
    /// <summary>
    /// Slot index from the base-2 log of the type's value, e.g. 8 gives slot 3; a value with
    /// several bits set maps to its highest bit.
    /// </summary>
    public static int GetBit(this MuseDash1EntityType type) => BitOperations.Log2((uint) type);
}

[InlineArray(MuseDash1EntityTypeExt.MAX_BITS)]
public struct EntityTypeLookupArray<T> {
    private T data;
}

public static class EntityTypeLookupArray {
    public static EntityTypeLookupArray<T> Create<T>(T def, params ReadOnlySpan<(MuseDash1EntityType, T)> values) {
        EntityTypeLookupArray<T> arr = new EntityTypeLookupArray<T>();
        for (int i = 0; i < 11; i++) {
            arr[i] = def;
        }

        foreach (var value in values) {
            arr[value.Item1.GetBit()] = value.Item2;
        }

        return arr;
    }
    
    /// <summary>
    /// Unlisted slots keep default(T), such as null or 0.
    /// </summary>
    public static EntityTypeLookupArray<T> Create<T>(params ReadOnlySpan<(MuseDash1EntityType, T)> values) {
        EntityTypeLookupArray<T> arr = new EntityTypeLookupArray<T>();
        foreach (var value in values) {
            arr[value.Item1.GetBit()] = value.Item2;
        }

        return arr;
    }

    public static EntityTypeLookupArray<bool> CreateWhitelist(params ReadOnlySpan<MuseDash1EntityType> values) {
        EntityTypeLookupArray<bool> arr = new EntityTypeLookupArray<bool>();
        for (int i = 0; i < 11; i++) {
            arr[i] = false;
        }

        foreach (var value in values) {
            arr[value.GetBit()] = true;
        }
        
        return arr;
    }
    
    /// <summary>
    /// Every type is allowed except the listed ones.
    /// </summary>
    public static EntityTypeLookupArray<bool> CreateBlacklist(params ReadOnlySpan<MuseDash1EntityType> values) {
        EntityTypeLookupArray<bool> arr = new EntityTypeLookupArray<bool>();
        for (int i = 0; i < 11; i++) {
            arr[i] = true;
        }

        foreach (var value in values) {
            arr[value.GetBit()] = false;
        }
        
        return arr;
    }
} 
