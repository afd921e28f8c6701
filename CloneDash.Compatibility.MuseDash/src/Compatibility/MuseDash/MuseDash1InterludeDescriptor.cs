/*
 * Describes one Muse Dash interlude picture backed by a Unity asset. LoadImage looks up the
 * texture in the game's streaming files by its file name without the extension and converts it to
 * a Raylib image. CreateTexture then uploads such an image as a bilinear GPU texture with the
 * repeat flag set.
 */
using System.IO;
using AssetStudio;
using CloneDash.Common;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Interludes;
using CloneDash.Compatibility.Unity;
using Nucleus.Common;
using Nucleus.Common.Graphics;
using Nucleus.Common.Images;
using static Nucleus.Common.Graphics.PublicTextureFlags;
using static Nucleus.Common.Graphics.TextureFilter;

namespace CloneDash.Compatibility.MuseDash;

public class MuseDash1InterludeDescriptor(string id, string path, ICloneDashModProvider provider) :
    SimpleModDescriptor(id, id, provider), IInterludeDescriptor
{
    private string? assetPath = path;

    public Image? LoadImage()
    {
        var texture = UnityAssetUtils.InternalLoadAsset<Texture2D>
            (MuseDash1Compatibility.StreamingFiles, Path.GetFileNameWithoutExtension(assetPath)!, false);
        // A missing texture yields no image.
        if (texture == null)
            return null;
        return texture.ToRaylib();
    }

    public ITexture CreateTexture(Image image)
    {
        var texture = CommonDependencies.textures.CreateTexture(image, false);
        texture.SetFilter(Bilinear);
        texture.AddPublicFlags(PublicRepeat);
        return texture;
    }
}
