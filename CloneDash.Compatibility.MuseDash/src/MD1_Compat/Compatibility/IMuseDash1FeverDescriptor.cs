/*
 * A provider of Muse Dash 1 fevers, found by the fever store, and the fever it describes.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;

namespace CloneDash.MD1_Compat.Compatibility;

public interface IMuseDash1FeverProvider : ICloneDashModProvider<IMuseDash1FeverDescriptor>;

public interface IMuseDash1FeverDescriptor : ICloneDashModDescriptor, IContentSource
{
    /// <summary>
    /// Both bases declare it; this one name serves both.
    /// </summary>
    public new string GetName();
}
