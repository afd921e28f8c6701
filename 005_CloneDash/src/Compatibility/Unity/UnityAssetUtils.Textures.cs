/*
 * Turns a Unity texture into a GPU texture. Without a window nothing can be uploaded, and the
 * result is a blank texture that draws nothing.
 */
using AssetStudio;
using Nucleus.Common.Graphics;
using Nucleus.Engine;
using Raylib_cs;
using GpuTexture = Raylib_cs.Texture2D;
using Texture2D = AssetStudio.Texture2D;

namespace CloneDash.Compatibility.Unity;

public static partial class UnityAssetUtils
{
	public static ITexture ConvertTexture(Level level, Texture2D texture)
	{
		if (!Nucleus.EngineCore.WindowOpen)
			return new Nucleus.Common.Graphics.Texture(default);
		Image image = Raylib.LoadImageFromMemory(".png", texture.GetImageData());
		GpuTexture uploaded = Raylib.LoadTextureFromImage(image);
		Raylib.UnloadImage(image);
		return new Nucleus.Common.Graphics.Texture(uploaded);
	}
}
