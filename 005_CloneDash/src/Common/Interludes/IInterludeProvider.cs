/*
 * A provider of interludes (the art shown while a level loads), found by the interlude store, and
 * the interlude it describes.
 */
using CloneDash.Common.Compatibility;

namespace CloneDash.Common.Interludes;

public interface IInterludeProvider : ICloneDashModProvider<IInterludeDescriptor>;

public interface IInterludeDescriptor : ICloneDashModDescriptor;
