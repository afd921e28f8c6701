/*
 * Builds and parses slash-separated unique IDs of the form store/provider/descriptor, and
 * organizes mod content into stores that hold providers, which produce descriptors on demand. Each
 * ModStore registers itself in the static ModStores registry when constructed. On first use it
 * discovers its providers under a lock and sorts them by sort index. It caches descriptors keyed
 * by their full unique ID. A UID lookup checks the cache first, then parses the UID, requires the
 * store segment to equal this store's ID, finds the provider and asks it to create the descriptor.
 * ActiveModStore adds one selected descriptor that a ConVar can drive, with events that can veto
 * or observe each change.
 */
using CloneDash.Common.Compatibility;
using Nucleus.Collections;
using Nucleus.Util.Buffers;
using System.Numerics;

namespace CloneDash.Common.Compatibility;

public static class UniqueIDFactory
{
    /// <summary>
    /// Segments are joined without escaping. In a three-part UID only the descriptor segment can
    /// contain this character and still parse back, because the first two separators end the store
    /// and provider segments.
    /// </summary>
    public const char Separator = '/';

    /// <summary>
    /// Two-part form, used for a provider inside a store and for a descriptor whose provider has no
    /// store; for example ("songs", "local") gives "songs/local".
    /// </summary>
    public static string BuildUniqueID(ReadOnlySpan<char> storeID, ReadOnlySpan<char> providerID) => $"{storeID}{Separator}{providerID}";

    public static string BuildUniqueID(ReadOnlySpan<char> storeID, ReadOnlySpan<char> providerID, ReadOnlySpan<char> descriptorID) => $"{storeID}{Separator}{providerID}{Separator}{descriptorID}";

    /// <summary>
    /// Splits a three-part UID ("store{Separator}provider{Separator}descriptor") into ranges.
    /// The descriptor segment keeps any remaining <see cref="Separator"/>s.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<char> uid, out Range store, out Range provider, out Range descriptor)
    {
        store = provider = descriptor = default;
        // Example: "songs/local/a/b" gives firstSep 5, a relative second index of 5 that becomes
        // absolute 11, and segments "songs", "local" and "a/b".
        int firstSep = uid.IndexOf(Separator);
        // A result of -1 means there is no separator and 0 means the store segment is empty; both
        // are rejected.
        if (firstSep <= 0)
            return false;
        int secondSep = uid[(firstSep + 1)..].IndexOf(Separator);
        // This index is relative to the slice after the first separator, so 0 means an empty
        // provider segment, as in "a//b".
        if (secondSep <= 0)
            return false;
        // Converts the slice-relative index back into an index into the whole UID.
        secondSep += firstSep + 1;
        // Rejects an empty descriptor segment, that is, a UID ending in the second separator.
        if (secondSep + 1 >= uid.Length)
            return false;
        store = ..firstSep;
        provider = (firstSep + 1)..secondSep;
        descriptor = (secondSep + 1)..;
        return true;
    }

    /// <summary>
    /// Splits a two-part UID ("store{Separator}provider"). The provider segment keeps
    /// any remaining <see cref="Separator"/>s.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<char> uid, out Range store, out Range provider)
    {
        store = provider = default;
        int firstSep = uid.IndexOf(Separator);
        // Rejects a missing separator, an empty store segment, and an empty provider segment such
        // as "a/".
        if (firstSep <= 0 || (firstSep + 1) >= uid.Length)
            return false;
        store = ..firstSep;
        provider = (firstSep + 1)..;
        return true;
    }
}

/// <summary>
/// A source of descriptors that a store holds; GetStore returns whichever store last called
/// OnAddedToStore.
/// </summary>
public interface ICloneDashModProvider : ICloneDashModNameID, IUniquelyIdentifiableObject
{
    public ICloneDashModStore GetStore();
    public void OnAddedToStore(ICloneDashModStore store);
    public void OnRemovedFromStore(ICloneDashModStore store);
    /// <summary>
    /// These are provider-local descriptor IDs; ModStore prefixes each with its own ID and the
    /// provider ID to form full UIDs.
    /// </summary>
    public IEnumerable<string> GetAvailableIDs();

    /// <summary>
    /// Optional display ordering for this provider (lower values listed first).
    /// </summary>
    public int GetSortIndex() => 0;

    /// <summary>
    /// If <see langword="false"/>, this provider is skipped when enumerating its store.
    /// </summary>
    public bool IsEnabled() => true;
}

public interface ICloneDashModDescriptor : ICloneDashModNameID, IUniquelyIdentifiableObject
{
    public ICloneDashModProvider GetProvider();

    public ICloneDashModStore GetStore() => GetProvider().GetStore();

    /// <summary>
    /// Builds a new string on every call. The result is two-part when the provider is not in a
    /// store and three-part otherwise, matching what ModStore.BuildUID produces.
    /// </summary>
    ReadOnlySpan<char> IUniquelyIdentifiableObject.GetUniqueID()
    {
        ICloneDashModProvider provider = GetProvider();
        ICloneDashModStore store = provider.GetStore();
        return store is null
            ? UniqueIDFactory.BuildUniqueID(provider.GetID(), GetID()).AsSpan()
            : UniqueIDFactory.BuildUniqueID(store.GetID(), provider.GetID(), GetID()).AsSpan();
    }
}

/// <summary>
/// Provider base that keeps its name and ID and remembers the store it was added to.
/// </summary>
public abstract class ModProvider<TDescriptor> : ICloneDashModProvider<TDescriptor> where TDescriptor : class, ICloneDashModDescriptor
{
    protected readonly string name;
    protected readonly string id;

    private ICloneDashModStore store;
    private string uniqueID;

    public abstract IEnumerable<string> GetAvailableIDs();

    public abstract TDescriptor FindByID(ReadOnlySpan<char> id);

    protected ModProvider(string name, string id)
    {
        this.name = name;
        this.id = id;
    }

    public string GetName() => name;

    public string GetID() => id;

    /// <summary>
    /// Cached on first call: the bare id while outside a store, "storeID/id" once inside one.
    /// Clearing it at store changes makes the next call rebuild it.
    /// </summary>
    public ReadOnlySpan<char> GetUniqueID() => uniqueID ??= store == null ? id : UniqueIDFactory.BuildUniqueID(store.GetID(), id);

    public ICloneDashModStore GetStore() => store;

    public virtual void OnAddedToStore(ICloneDashModStore store)
    {
        this.store = store;
        uniqueID = null; // invalidate, must regenerate
    }

    public virtual void OnRemovedFromStore(ICloneDashModStore store)
    {
        // Ignores removal from any store other than the current one, so a stale notification
        // cannot detach the provider from the store it now belongs to.
        if (this.store != store) return;
        this.store = null;
        uniqueID = null; // invalidate, must regenerate
    }

    public virtual int GetSortIndex() => 0;

    public virtual bool IsEnabled() => true;
}

/// <summary>
/// Descriptor base that caches its unique ID; InvalidateUniqueID clears the cache so the next
/// GetUniqueID rebuilds it from the current provider and store.
/// </summary>
public abstract class ModDescriptor : ICloneDashModDescriptor
{
    private string uniqueID;

    public abstract string GetName();
    public abstract string GetID();
    public abstract ICloneDashModProvider GetProvider();

    public ICloneDashModStore GetStore() => GetProvider().GetStore();

    protected void InvalidateUniqueID() => uniqueID = null;

    /// <summary>
    /// Same format as the interface default, but the string is built once and reused until
    /// invalidated.
    /// </summary>
    public ReadOnlySpan<char> GetUniqueID()
    {
        if (uniqueID != null)
            return uniqueID.AsSpan();
        ICloneDashModProvider provider = GetProvider();
        ICloneDashModStore store = provider.GetStore();
        return (uniqueID = store is null
            ? UniqueIDFactory.BuildUniqueID(provider.GetID(), GetID())
            : UniqueIDFactory.BuildUniqueID(store.GetID(), provider.GetID(), GetID())).AsSpan();
    }
}

/// <summary>
/// Base class for descriptors that stores the name, the ID and the reference to the provider.
/// </summary>
public abstract class SimpleModDescriptor : ModDescriptor
{
    protected readonly string name;
    protected readonly string id;
    protected readonly ICloneDashModProvider provider;

    protected SimpleModDescriptor(string name, string id, ICloneDashModProvider provider)
    {
        this.name = name;
        this.id = id;
        this.provider = provider;
    }

    public override string GetName() => name;

    public override string GetID() => id;

    public override ICloneDashModProvider GetProvider() => provider;
}

/// <summary>
/// Static registry of all constructed stores, looked up by store ID.
/// </summary>
public static class ModStores
{
    /// <summary>
    /// The CLR runs this type's initializer once per T on first access, so Get&lt;T&gt; hands out
    /// one shared instance per store type; constructing that instance also registers it through the
    /// ModStore constructor.
    /// </summary>
    private static class Holder<T> where T : class, ICloneDashModStore, new()
    {
        public static readonly T Instance = new();
    }

    public static T Get<T>() where T : class, ICloneDashModStore, new() => Holder<T>.Instance;

    private static readonly ClassAndIDs<ICloneDashModStore> stores = new((store) => store.GetID());

    /// <summary>
    /// Called from the ModStore constructor. When the registry reports the ID as taken, only a
    /// warning is logged and construction continues.
    /// </summary>
    internal static void Register(ICloneDashModStore store)
    {
        if (!stores.Add(store))
            Nucleus.Logs.Warn($"A mod store with the ID '{store.GetID()}' was already registered.");
    }

    public static ReadOnlySpan<ICloneDashModStore> GetAll() => stores.GetInstances();

    public static ICloneDashModStore GetByID(ReadOnlySpan<char> id) => stores.TryGetInstance(id, out ICloneDashModStore store) ? store : null;

    /// <summary>
    /// Dispatches on the store segment of a three-part UID, and that store parses the full UID
    /// again. Two-part UIDs fail the parse and return null.
    /// </summary>
    public static ICloneDashModDescriptor GetDescriptorByUID(ReadOnlySpan<char> uid)
    {
        if (!UniqueIDFactory.TryParse(uid, out Range store, out _, out Range descriptor))
            return null;
        // Despite its name this is the whole UID length, which Range offsets are resolved against;
        // for "songs/local/x" the slice is offset 0, length 5, giving "songs".
        int storeLength = uid.Length;
        int off = store.Start.GetOffset(storeLength);
        int length = store.End.GetOffset(storeLength) - off;
        return GetByID(uid.Slice(off, length))?.GetDescriptorByUID(uid);
    }
}

/// <summary>
/// Generic store with providers of type TProvider and descriptors of type TDescriptor; every public
/// entry point calls EnsureDiscovered first, directly or through another member.
/// </summary>
public abstract class ModStore<TProvider, TDescriptor> : ICloneDashModStore
    where TProvider : class, ICloneDashModProvider<TDescriptor>
    where TDescriptor : class, ICloneDashModDescriptor
{
    private readonly string name;
    private readonly string id;

    /// <summary>
    /// True once a non-empty <see cref="DiscoverProviders()"/> result has been applied.
    /// </summary>
    private volatile bool discovered;

    private readonly ClassAndIDs<TProvider> providers = new((provider) => provider.GetID());
    /// <summary>
    /// Keyed by each descriptor's own GetUniqueID at the time it is added, not by the UID it was
    /// requested with.
    /// </summary>
    private readonly ClassAndIDs<TDescriptor> descriptors = new((descriptor) => descriptor.GetUniqueID().ToString());

    /// <summary>
    /// Guards first-time discovery so that concurrent callers can't double-run it (or observe a
    /// half-filled store: an empty set, an unresolved active value, etc.).
    /// </summary>
    private readonly System.Threading.Lock discoveryLock = new();

    protected ModStore(string name, string id)
    {
        this.name = name;
        this.id = id;
        // Registration runs in the base constructor, so the store is in the global registry before
        // any derived constructor body has run.
        ModStores.Register(this);
    }

    public string GetName() => name;

    public string GetID() => id;

    /// <summary>
    /// Called the first time this store is accessed. Subclasses return the providers that should live in the store.
    /// </summary>
    protected virtual TProvider[] DiscoverProviders() => Nucleus.Util.ReflectionTools.InstantiateAllInheritorsOfInterface<TProvider>();

    /// <summary>
    /// Double-checked locking: the first check avoids the lock once discovery has succeeded, and
    /// the second stops a thread that waited on the lock from repeating the work.
    /// </summary>
    private void EnsureDiscovered()
    {
        if (discovered)
            return;
        using (discoveryLock.EnterScope())
        {
            if (discovered)
                return;

            TProvider[] discoveredProviders = DiscoverProviders();
            // Array.Sort is not stable, so providers with equal sort indexes end up in no
            // guaranteed relative order.
            Array.Sort(discoveredProviders, (a, b) => a.GetSortIndex().CompareTo(b.GetSortIndex()));
            foreach (TProvider provider in discoveredProviders)
                AddProviderInternal(provider);

            // An empty result leaves discovered false, so DiscoverProviders runs again, under the
            // lock, on every later access until it returns something.
            this.discovered = discoveredProviders.Length > 0;
        }
    }

    private bool AddProviderInternal(TProvider provider)
    {
        // OnAddedToStore is only called after a successful add, so a rejected provider keeps its
        // previous store and cached unique ID.
        if (!providers.Add(provider))
        {
            Nucleus.Logs.Warn($"[{id}] Provider '{provider.GetID()}' ({provider.GetType().FullName}) could not be added; ID already in use?");
            return false;
        }

        provider.OnAddedToStore(this);
        return true;
    }

    public bool AddProvider(TProvider provider)
    {
        // Discovery runs first, so discovered providers are added before any provider supplied
        // here.
        EnsureDiscovered();
        return AddProviderInternal(provider);
    }

    public bool RemoveProvider(TProvider provider)
    {
        EnsureDiscovered();
        if (!providers.Remove(provider))
            return false;

        // Drops cached descriptors of the removed provider. Later lookups of their UIDs then go
        // through GetProviderByID, find no provider, and return null.
        ReadOnlySpan<TDescriptor> cached = descriptors.GetInstances();
        for (int i = 0; i < cached.Length; i++)
        {
            TDescriptor descriptor = cached[i];
            if (descriptor.GetProvider() == provider)
                descriptors.Remove(descriptor);
        }

        // The provider is notified only after the store has stopped holding it and its
        // descriptors.
        provider.OnRemovedFromStore(this);

        return true;
    }

    public int GetProviderCount()
    {
        EnsureDiscovered();
        return providers.Count;
    }

    public ReadOnlySpan<TProvider> GetAllProviders()
    {
        EnsureDiscovered();
        return providers.GetInstances();
    }

    public TProvider GetProviderByID(ReadOnlySpan<char> id)
    {
        EnsureDiscovered();
        return providers.TryGetInstance(id, out TProvider provider) ? provider : null;
    }

    public TProvider GetProviderByName(ReadOnlySpan<char> name)
    {
        // Empty or whitespace names return null without triggering discovery.
        if (name.IsWhiteSpace())
            return null;
        // Linear scan in sort order, ignoring case with invariant culture; the first match wins
        // when names collide.
        ReadOnlySpan<TProvider> capsuleProviders = GetAllProviders();
        for (int i = 0; i < capsuleProviders.Length; i++)
        {
            TProvider currentProvider = capsuleProviders[i];
            if (name.Equals(currentProvider.GetName(), StringComparison.InvariantCultureIgnoreCase))
                return currentProvider;
        }
        return null;
    }

    /// <summary>
    /// Builds the three-part UID of a descriptor, parsable with <see cref="UniqueIDFactory.TryParse(ReadOnlySpan{char}, out Range, out Range, out Range)"/>.
    /// </summary>
    public string BuildUID(TProvider provider, ReadOnlySpan<char> descriptorID) => UniqueIDFactory.BuildUniqueID(id, provider.GetID(), descriptorID);

    /// <summary>
    /// Lazy iterator: discovery runs on the first MoveNext, not at the call. The provider list is
    /// copied to an array so adding or removing providers during enumeration does not disturb the
    /// loop. Disabled providers are skipped, and IDs are listed without checking that the provider
    /// can create them.
    /// </summary>
    public IEnumerable<string> GetAllDescriptorUIDs()
    {
        EnsureDiscovered();
        foreach (TProvider provider in providers.GetInstances().ToArray())
        {
            if (!provider.IsEnabled())
                continue;
            foreach (string descriptorID in provider.GetAvailableIDs())
                yield return BuildUID(provider, descriptorID);
        }
    }

    /// <summary>
    /// Each UID is resolved, and cached, through GetDescriptorByUID; UIDs whose provider returns
    /// null from FindByID are left out.
    /// </summary>
    public IEnumerable<TDescriptor> GetAllDescriptors()
    {
        foreach (string uid in GetAllDescriptorUIDs())
        {
            TDescriptor descriptor = GetDescriptorByUID(uid);
            if (descriptor is not null)
                yield return descriptor;
        }
    }

    public TDescriptor GetDescriptor(TProvider provider, ReadOnlySpan<char> descriptorID)
    {
        EnsureDiscovered();
        // A disabled provider yields null even when its descriptor is already cached.
        if (!provider.IsEnabled())
            return null;
        // A descriptor from FindByID is found again by this key only if its own unique ID equals
        // this built UID.
        string uid = BuildUID(provider, descriptorID);
        if (descriptors.TryGetInstance(uid.AsSpan(), out TDescriptor cached))
            return cached;
        // Let the provider generate it if it isn't cached
        TDescriptor newDescriptor = provider.FindByID(descriptorID);
        if (newDescriptor is null)
            return null;
        // Another caller could have resolved this UID in the meantime
        if (!descriptors.Add(newDescriptor) && descriptors.TryGetInstance(uid.AsSpan(), out cached))
            return cached;
        return newDescriptor;
    }

    public TDescriptor GetDescriptorByUID(ReadOnlySpan<char> uid)
    {
        EnsureDiscovered();
        if (uid.IsWhiteSpace())
            return null;
        // Cache hits are still filtered by the provider's IsEnabled state.
        if (descriptors.TryGetInstance(uid, out TDescriptor cached))
            return cached.GetProvider().IsEnabled() ? cached : null;
        // Only three-part UIDs can resolve here; example: in store "songs", "songs/local/a/b"
        // selects provider "local" and descriptor ID "a/b".
        if (!UniqueIDFactory.TryParse(uid, out Range storeRange, out Range providerRange, out Range descriptorRange))
            return null;
        {
            int uidLength = uid.Length;
            int storeOff = storeRange.Start.GetOffset(uidLength);
            int storeLen = storeRange.End.GetOffset(uidLength) - storeOff;
            // Ordinal, case-sensitive match; a UID belonging to another store returns null.
            if (!uid.Slice(storeOff, storeLen).Equals(id, StringComparison.Ordinal))
                return null;
        }
        {
            int uidLength = uid.Length;
            int provOff = providerRange.Start.GetOffset(uidLength);
            int provLen = providerRange.End.GetOffset(uidLength) - provOff;
            ReadOnlySpan<char> providerID = uid.Slice(provOff, provLen);
            TProvider provider = GetProviderByID(providerID);
            if (provider is null)
                return null;
            int uidLength2 = uid.Length;
            int descOff = descriptorRange.Start.GetOffset(uidLength2);
            int descLen = descriptorRange.End.GetOffset(uidLength2) - descOff;
            // GetDescriptor rebuilds the UID and checks the cache again before asking the
            // provider.
            return GetDescriptor(provider, uid.Slice(descOff, descLen));
        }
    }

    public bool TryGetDescriptorByUID(ReadOnlySpan<char> uid, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TDescriptor descriptor)
    {
        descriptor = GetDescriptorByUID(uid);
        return descriptor is not null;
    }

    /// <summary>
    /// After uncaching, the next lookup asks the provider again, which may return a different
    /// instance.
    /// </summary>
    public bool UncacheDescriptor(TDescriptor descriptor) => descriptors.Remove(descriptor);

    public void ClearDescriptorCache() => descriptors.Clear();

    /// <summary>
    /// A convenient function to help with UIDs autocomplete for ConVars.
    /// </summary>
    public void AutocompleteUIDs(Nucleus.Commands.ConCommandBase cmd, string argsStr, Nucleus.Common.Commands.TokenizedCommand args, int curArgPos, ref string[] returns, ref string[] returnHelp)
    {
        // Keeps UIDs from enabled providers that start, ignoring case, with the text ArgS returns
        // for curArgPos; returnHelp is left unchanged.
        returns = [.. GetAllDescriptorUIDs().Where(x => x.AsSpan().StartsWith(args.ArgS(curArgPos), StringComparison.OrdinalIgnoreCase))];
    }

    public void PrintAll()
    {
        foreach (string uid in GetAllDescriptorUIDs())
            Nucleus.Logs.Print("    " + uid);
    }

    // Explicit interface implementations for non-generic base interface
    ICloneDashModProvider ICloneDashModStore.GetProviderByID(ReadOnlySpan<char> id) => GetProviderByID(id);
    ICloneDashModProvider ICloneDashModStore.GetProviderByName(ReadOnlySpan<char> name) => GetProviderByName(name);
    /// <summary>
    /// A provider that is not a TProvider is rejected with false, and discovery is not triggered.
    /// </summary>
    bool ICloneDashModStore.AddProvider(ICloneDashModProvider provider) => (provider is TProvider typed) && AddProvider(typed);
    bool ICloneDashModStore.RemoveProvider(ICloneDashModProvider provider) => (provider is TProvider typed) && RemoveProvider(typed);
    ICloneDashModDescriptor ICloneDashModStore.GetDescriptorByUID(ReadOnlySpan<char> uid) => GetDescriptorByUID(uid);
}

/// <summary>
/// Store that also tracks one active descriptor, optionally resolved from a ConVar holding its UID.
/// </summary>
public abstract class ActiveModStore<TProvider, TDescriptor> : ModStore<TProvider, TDescriptor>
    where TProvider : class, ICloneDashModProvider<TDescriptor>
    where TDescriptor : class, ICloneDashModDescriptor
{
    public event PreDescriptorChangedFn<TDescriptor> PreChange;
    public event PostDescriptorChangedFn<TDescriptor> PostChange;

    private TDescriptor active;

    /// <summary>
    /// False until <see cref="active"/> was explicitly assigned or lazily resolved from the ConVar.
    /// </summary>
    private bool activeResolved;

    private Nucleus.Commands.ConVar convar;

    protected ActiveModStore(string name, string id) : base(name, id)
    {
    }

    public Nucleus.Commands.ConVar GetConVar() => convar; 

    /// <summary>
    /// The next GetActive reads the ConVar again. An existing autocomplete handler is kept, and
    /// every later ConVar change calls ConVarChanged.
    /// </summary>
    public void BindConVar(Nucleus.Commands.ConVar convar)
    {
        this.convar = convar;
        activeResolved = false; // the first getter access will resolve it again
        if (convar.OnAutocomplete is null)
            convar.OnAutocomplete = AutocompleteUIDs;
        convar.OnChange += ConVarChanged;
    }

    private void ConVarChanged(Nucleus.Commands.ConVar self, scoped ReadOnlySpan<char> oldStr, double oldDouble)
    {
        // A blank string clears the active descriptor; an unknown UID logs a warning and also
        // clears it, unless PreChange vetoes.
        SetActiveByUID(self.GetString());
    }

    public TDescriptor GetActive()
    {
        // Lazy resolution: the ConVar is only read while no value has been resolved since binding
        // or since a failed lookup.
        if (!activeResolved && convar is not null)
            SetActiveByUID(convar.GetString());
        return active;
    }

    public TDescriptor SetActiveByUID(ReadOnlySpan<char> uid)
    {
        TDescriptor descriptor = GetDescriptorByUID(uid);
        // Only a non-blank UID that fails to resolve counts as a miss; a blank UID clears the
        // active value silently.
        bool missed = descriptor is null && !uid.IsWhiteSpace();
        if (missed)
            Nucleus.Logs.Warn($"[{GetID()}] '{uid}' could not be found!");
        // On a miss this passes null, clearing the active value; resetting the flag afterwards
        // makes a later GetActive retry the lookup.
        TDescriptor previous = SetActive(descriptor);
        if (missed)
            activeResolved = false; // retry next time 
        return previous;
    }

    /// <summary>
    /// Returns the previous value when it changes, and the current value when nothing changed or
    /// PreChange vetoed.
    /// </summary>
    public TDescriptor SetActive(TDescriptor value)
    {
        // Resolved now even if the value is unchanged, so the getter doesn't read the ConVar again
        activeResolved = true;
        if (value == active)
            return active;
        // Returning false from PreChange cancels the change; with several subscribers only the
        // last one's result counts, as for any multicast delegate.
        if (PreChange is not null && !PreChange(active, value))
            return active;
        TDescriptor previous = active;
        active = value;
        PostChange?.Invoke(previous, value);
        return previous;
    }
}
