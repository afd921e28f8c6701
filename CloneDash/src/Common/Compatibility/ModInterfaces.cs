/*
 * The interfaces of the mod framework that ModStore.cs builds on: names and IDs, stores, typed
 * providers, and the active-descriptor change callbacks.
 */
namespace CloneDash.Common.Compatibility;

public interface ICloneDashModNameID
{
    public string GetName();
    public string GetID();
}

public interface IUniquelyIdentifiableObject
{
    public ReadOnlySpan<char> GetUniqueID();
}

public interface ICloneDashModStore : ICloneDashModNameID
{
    public ICloneDashModProvider GetProviderByID(ReadOnlySpan<char> id);
    public ICloneDashModProvider GetProviderByName(ReadOnlySpan<char> name);
    public bool AddProvider(ICloneDashModProvider provider);
    public bool RemoveProvider(ICloneDashModProvider provider);
    public ICloneDashModDescriptor GetDescriptorByUID(ReadOnlySpan<char> uid);
}

public interface ICloneDashModProvider<TDescriptor> : ICloneDashModProvider where TDescriptor : class, ICloneDashModDescriptor
{
    public TDescriptor FindByID(ReadOnlySpan<char> id);
}

/// <summary>
/// Returning false vetoes the change.
/// </summary>
public delegate bool PreDescriptorChangedFn<T>(T oldValue, T newValue);

public delegate void PostDescriptorChangedFn<T>(T oldValue, T newValue);
