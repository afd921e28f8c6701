/*
 * A provider of interludes (the art shown while a level loads), found by the interlude store, and
 * the interlude it describes.
 */
using CloneDash.Common.Compatibility;

using Nucleus.Common.Graphics;
using Nucleus.Common.Images;

namespace CloneDash.Common.Interludes;

public interface IInterludeProvider : ICloneDashModProvider<IInterludeDescriptor>;

public interface IInterludeDescriptor : ICloneDashModDescriptor
{
	/// <summary>The interlude's art as a CPU image, or null where it has none.</summary>
	public Image? LoadImage();

	public ITexture CreateTexture(Image image);
}
