/*
 * A provider of elfins, found by the elfin store, and the elfin it describes.
 */
using CloneDash.Common.Compatibility;

namespace CloneDash.Elfins;

public interface IElfinProvider : ICloneDashModProvider<IElfinDescriptor>;

public interface IElfinDescriptor : ICloneDashModDescriptor
{
    public ReadOnlySpan<char> GetPerk();
}
