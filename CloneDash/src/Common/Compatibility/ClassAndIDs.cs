/*
 * Keeps a registry that links each instance to an ID from one callback and, optionally, a unique
 * ID from a second callback, and it refuses any entry whose instance, ID or unique ID is already
 * present. Four dictionaries give lookup in both directions, while three parallel lists keep
 * registration order. One lock guards every change and every dictionary lookup. Whole-set reads go
 * through a cached snapshot of array copies, which Add and removal discard and the next read
 * rebuilds. Views and enumerators read those arrays, so each one shows the data as it was when it
 * was taken.
 */
using System.Diagnostics.CodeAnalysis;

namespace CloneDash.Common.Compatibility;

/// <summary>
/// Add calls this outside the lock, and the ID it returns must not already be registered, or Add
/// rejects the instance.
/// </summary>
public delegate string ProduceClassIDFn<in T>(T instance);
/// <summary>
/// A null result means the instance has no unique ID: it is stored in the ordered list but never
/// enters the unique-ID dictionaries, so any number of instances may lack one.
/// </summary>
public delegate string? ProduceClassUniqueIDFn<in T>(T instance);

/// <summary>
/// A data structure that pairs instances of type <typeparamref name="T"/> with string IDs and optional unique IDs.
/// All operations are thread-safe, and lookups are optimized for both performance and memory efficiency.
/// </summary>
/// <typeparam name="T">The type of instances stored in this structure.</typeparam>
/// <param name="produceID">Function that produces a string ID for an instance.</param>
/// <param name="produceUniqueID">Optional function that produces a unique string ID for an instance.</param>
public sealed class ClassAndIDs<T>(ProduceClassIDFn<T> produceID, ProduceClassUniqueIDFn<T>? produceUniqueID = null)
{
    private ProduceClassIDFn<T> ProduceID = produceID;
    private ProduceClassUniqueIDFn<T>? ProduceUniqueID = produceUniqueID;

    // Lock & storage
    private readonly Lock Lock = new();
    /// <summary>
    /// The three lists are parallel: index i of each describes the same instance, and RemoveLocked
    /// relies on this when it removes one index from all three.
    /// </summary>
    private readonly List<T> Instances = [];
    private readonly List<string> IDs = [];
    private readonly List<string?> UniqueIDs = [];

    /// <summary>
    /// Ordinal comparison makes IDs case-sensitive and culture-independent; the span lookups below
    /// use alternate keys on these string-keyed dictionaries.
    /// </summary>
    private readonly Dictionary<string, T> IDToInstance = new(StringComparer.Ordinal);
    /// <summary>
    /// Instance-keyed dictionaries use T's default equality, so two equal instances count as one
    /// entry.
    /// </summary>
    private readonly Dictionary<T, string> InstanceToID = [];
    private readonly Dictionary<string, T> UniqueIDToInstance = new(StringComparer.Ordinal);
    private readonly Dictionary<T, string> InstanceToUniqueID = [];
    /// <summary>
    /// Null means stale: Add and RemoveLocked set it to null and GetSnapshot rebuilds it on demand;
    /// volatile lets the lock-free read in GetSnapshot see the latest value.
    /// </summary>
    private volatile DataSnapshot? Snapshot = DataSnapshot.Empty;

    /// <summary>
    /// Adds an instance to the collection if it doesn't already exist.
    /// </summary>
    /// <returns>True if the instance was added; false if it already exists.</returns>
    public bool Add(T instance)
    {
        // A null instance is rejected before either producer is called.
        if (instance is null)
        {
            return false;
        }

        // Both producers run before the lock is taken, so the lock is not held while they run;
        // they run even when the instance is then rejected.
        var id = ProduceID(instance);
        var uniqueID = ProduceUniqueID?.Invoke(instance);

        using var _ = Lock.EnterScope();

        // All three checks come before any insertion, so a rejection leaves every structure
        // unchanged; for example, if A is registered with ID "x" and B also produces "x", Add(B)
        // returns false.
        if (InstanceToID.ContainsKey(instance)) return false;
        if (IDToInstance.ContainsKey(id)) return false;
        if (uniqueID != null && UniqueIDToInstance.ContainsKey(uniqueID)) return false;

        IDToInstance.Add(id, instance);
        InstanceToID.Add(instance, id);

        if (uniqueID != null)
        {
            UniqueIDToInstance.Add(uniqueID, instance);
            InstanceToUniqueID.Add(instance, uniqueID);
        }

        Instances.Add(instance);
        IDs.Add(id);
        UniqueIDs.Add(uniqueID);

        // Dropping the snapshot makes the next whole-set read copy the lists again.
        Snapshot = null;
        return true;
    }

    /// <summary>
    /// Removes an instance from the collection.
    /// </summary>
    /// <returns>True if the instance was removed; false if it wasn't in the collection.</returns>
    public bool Remove(T instance)
    {
        if (instance is null)
        {
            return false;
        }

        using var _ = Lock.EnterScope();

        // The presence check guarantees RemoveLocked finds the instance in every structure.
        if (!InstanceToID.ContainsKey(instance)) return false;

        RemoveLocked(instance);
        return true;
    }

    /// <summary>
    /// Removes an instance by its ID.
    /// </summary>
    /// <returns>True if an instance with that ID was removed; false otherwise.</returns>
    public bool RemoveByID(string id)
    {
        using var _ = Lock.EnterScope();

        // The ID lookup yields the instance, which RemoveLocked then removes from all seven
        // structures.
        if (!IDToInstance.TryGetValue(id, out var instance)) return false;

        RemoveLocked(instance);
        return true;
    }

    /// <summary>
    /// Removes an instance by its unique ID.
    /// </summary>
    /// <returns>True if an instance with that unique ID was removed; false otherwise.</returns>
    public bool RemoveByUniqueID(string uniqueID)
    {
        using var _ = Lock.EnterScope();
        if (!UniqueIDToInstance.TryGetValue(uniqueID, out var instance)) return false;

        RemoveLocked(instance);
        return true;
    }

    /// <summary>
    /// Internal method to remove an instance without locking (caller must hold lock).
    /// </summary>
    private void RemoveLocked(T instance)
    {
        // The caller has confirmed the instance is present, so id is found here; the unique-ID
        // pair exists only if a non-null unique ID was given at Add.
        InstanceToID.Remove(instance, out var id);
        IDToInstance.Remove(id);

        if (InstanceToUniqueID.Remove(instance, out var uniqueID))
        {
            UniqueIDToInstance.Remove(uniqueID);
        }

        // IndexOf is a linear scan using default equality; removing that same index from all three
        // lists keeps them aligned.
        var index = Instances.IndexOf(instance);
        Instances.RemoveAt(index);
        IDs.RemoveAt(index);
        UniqueIDs.RemoveAt(index);

        Snapshot = null;
    }

    /// <summary>
    /// Removes all instances from the collection.
    /// </summary>
    public void Clear()
    {
        using var _ = Lock.EnterScope();

        Instances.Clear();
        IDs.Clear();
        UniqueIDs.Clear();
        IDToInstance.Clear();
        InstanceToID.Clear();
        UniqueIDToInstance.Clear();
        InstanceToUniqueID.Clear();
        // Resetting to the shared empty snapshot, not null, means the next read needs no rebuild.
        Snapshot = DataSnapshot.Empty;
    }

    /// <summary>
    /// Attempts to get the ID for a given instance.
    /// </summary>
    public bool TryGetID(T instance, [NotNullWhen(true)] out string? id)
    {
        using var _ = Lock.EnterScope();
        return InstanceToID.TryGetValue(instance, out id);
    }

    /// <summary>
    /// Attempts to get the unique ID for a given instance.
    /// </summary>
    public bool TryGetUniqueID(T instance, [NotNullWhen(true)] out string? uniqueID)
    {
        using var _ = Lock.EnterScope();
        return InstanceToUniqueID.TryGetValue(instance, out uniqueID);
    }

    /// <summary>
    /// Attempts to find an instance by its ID.
    /// </summary>
    /// <param name="id">The ID to search for.</param>
    /// <returns>True if an instance with the ID was found; false otherwise.</returns>
    public bool TryGetInstance(ReadOnlySpan<char> id, [MaybeNullWhen(false)] out T instance)
    {
        using var _ = Lock.EnterScope();

        // The alternate lookup matches a span of chars against the string keys without allocating
        // a string.
        var lookup = IDToInstance.GetAlternateLookup<ReadOnlySpan<char>>();
        return lookup.TryGetValue(id, out instance);
    }

    /// <summary>
    /// Attempts to find an instance by its unique ID.
    /// </summary>
    /// <param name="uniqueID">The unique ID to search for.</param>
    /// <returns>True if an instance with the unique ID was found; false otherwise.</returns>
    public bool TryGetInstanceByUniqueID(ReadOnlySpan<char> uniqueID, [MaybeNullWhen(false)] out T instance)
    {
        using var _ = Lock.EnterScope();

        var lookup = UniqueIDToInstance.GetAlternateLookup<ReadOnlySpan<char>>();
        return lookup.TryGetValue(uniqueID, out instance);
    }

    /// <summary>
    /// Checks whether an instance exists in the collection.
    /// </summary>
    public bool Contains(T instance)
    {
        using var _ = Lock.EnterScope();
        return InstanceToID.ContainsKey(instance);
    }

    /// <summary>
    /// Checks whether an instance with the specified ID exists in the collection.
    /// </summary>
    public bool ContainsID(string id)
    {
        using var _ = Lock.EnterScope();
        return IDToInstance.ContainsKey(id);
    }

    /// <summary>
    /// Checks whether an instance with the specified unique ID exists in the collection.
    /// </summary>
    public bool ContainsUniqueID(string uniqueID)
    {
        using var _ = Lock.EnterScope();
        return UniqueIDToInstance.ContainsKey(uniqueID);
    }

    /// <summary>
    /// Gets the number of instances currently stored.
    /// </summary>
    public int Count => GetSnapshot().Instances.Length;

    /// <summary>
    /// Gets or creates a snapshot of the current data.
    /// </summary>
    private DataSnapshot GetSnapshot()
    {
        // The fast path reads the volatile field once without locking; a non-null snapshot is
        // never modified, so it can be returned as is.
        var snapshot = Snapshot;

        if (snapshot != null)
        {
            return snapshot;
        }

        using var _ = Lock.EnterScope();

        // Under the lock, ??= keeps a snapshot another thread built first; otherwise the lists are
        // copied. Example: after Add A, Add B and Remove A, the next read copies one element from
        // each list, and later reads reuse those arrays until the next change.
        return Snapshot ??= new DataSnapshot([.. Instances], [.. IDs], [.. UniqueIDs]);
    }

    /// <summary>
    /// Returns a read-only span of all instances.
    /// </summary>
    public ReadOnlySpan<T> GetInstances() => GetSnapshot().Instances;

    /// <summary>
    /// Returns a read-only span of all IDs in registration order.
    /// </summary>
    public ReadOnlySpan<string> GetIDs() => GetSnapshot().IDs;

    /// <summary>
    /// Returns a read-only span of all unique IDs in registration order.
    /// </summary>
    public ReadOnlySpan<string> GetUniqueIDs() => GetSnapshot().UniqueIDs;

    /// <summary>
    /// Gets a view of the current data for direct span operations.
    /// </summary>
    /// <returns>A <see cref="View"/> containing spans for all instances, IDs, and unique IDs.</returns>
    public View GetView()
    {
        // All three spans come from one snapshot, so they line up by index.
        var snapshot = GetSnapshot();
        return new View(snapshot.Instances, snapshot.IDs, snapshot.UniqueIDs);
    }

    /// <summary>
    /// Gets an enumerator for iterating over all instances, IDs, and unique IDs.
    /// </summary>
    public Enumerator GetEnumerator() => GetView().GetEnumerator();

    /// <summary>
    /// These arrays are never written after construction, which lets many readers share one
    /// snapshot without locking.
    /// </summary>
    private sealed class DataSnapshot(T[] instances, string[] ids, string[] uniqueIDs)
    {
        public readonly T[] Instances = instances;
        public readonly string[] IDs = ids;
        public readonly string[] UniqueIDs = uniqueIDs;

        public static readonly DataSnapshot Empty = new([], [], []);
    }

    /// <summary>
    /// As a ref struct, a view cannot be stored on the heap or held across an await.
    /// </summary>
    public readonly ref struct View
    {
        public readonly ReadOnlySpan<T> Instances;
        public readonly ReadOnlySpan<string> IDs;
        public readonly ReadOnlySpan<string> UniqueIDs;

        internal View(ReadOnlySpan<T> instances, ReadOnlySpan<string> ids, ReadOnlySpan<string> uniqueIDs)
        {
            Instances = instances;
            IDs = ids;
            UniqueIDs = uniqueIDs;
        }

        public int Count => Instances.Length;

        /// <summary>
        /// An index outside 0 to Count - 1 throws from the span access.
        /// </summary>
        public (T, string, string) this[int index] => (Instances[index], IDs[index], UniqueIDs[index]);

        public Enumerator GetEnumerator() => new(Instances, IDs, UniqueIDs);
    }

    public ref struct Enumerator
    {
        private readonly ReadOnlySpan<T> _instances;
        private readonly ReadOnlySpan<string> _ids;
        private readonly ReadOnlySpan<string> _uniqueIDs;
        private int _index;

        internal Enumerator(ReadOnlySpan<T> instances, ReadOnlySpan<string> ids, ReadOnlySpan<string> uniqueIDs)
        {
            _instances = instances;
            _ids = ids;
            _uniqueIDs = uniqueIDs;
            // Starting at -1 makes the first MoveNext move to 0; for an empty view the first
            // MoveNext returns false.
            _index = -1;
        }

        public bool MoveNext() => ++_index < _instances.Length;

        /// <summary>
        /// Current is valid only after MoveNext has returned true.
        /// </summary>
        public readonly (T Instance, string ID, string UniqueID) Current => (_instances[_index], _ids[_index], _uniqueIDs[_index]);
    }
}
