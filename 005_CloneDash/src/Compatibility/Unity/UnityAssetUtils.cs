/*
 * Turns Unity assets into engine resources: a Texture2D (a PNG in the stand-in format) into a GPU
 * texture. Without a window a texture is blank.
 */
using AssetStudio;
using Nucleus;
using Nucleus.Common.Graphics;
using Nucleus.Engine;
using Raylib_cs;

namespace CloneDash.Compatibility.Unity;

public static class UnityAssetUtils
{
	public static ITexture ConvertTexture(Level? level, AssetStudio.Texture2D texture)
	{
		if (!EngineCore.WindowOpen)
			return new Nucleus.Common.Graphics.Texture(default);
		byte[] data = texture.GetImageData();
		Raylib_cs.Image image = Raylib.LoadImageFromMemory(".png", data);
		Raylib_cs.Texture2D handle = Raylib.LoadTextureFromImage(image);
		Raylib.UnloadImage(image);
		return new Nucleus.Common.Graphics.Texture(handle);
	}
}
