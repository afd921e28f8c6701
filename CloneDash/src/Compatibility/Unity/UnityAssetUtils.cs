/*
 * Turns Unity assets into engine resources: a Texture2D (a PNG in the stand-in format) into a GPU
 * texture, at once or decoded first into a CPU image and uploaded later. Without a window a texture
 * is blank and an image empty. It also finds bundle files by name among a game's files.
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

	public static Nucleus.Common.Images.Image ToRaylib(this AssetStudio.Texture2D texture) =>
		EngineCore.WindowOpen ? new(Raylib.LoadImageFromMemory(".png", texture.GetImageData())) : default;

	public static ITexture UploadTexture(Nucleus.Common.Images.Image image)
	{
		if (!EngineCore.WindowOpen || image.Handle.Width == 0)
			return new Nucleus.Common.Graphics.Texture(default);
		Raylib_cs.Texture2D handle = Raylib.LoadTextureFromImage(image.Handle);
		Raylib.UnloadImage(image.Handle);
		return new Nucleus.Common.Graphics.Texture(handle);
	}

	/// <summary>The files whose name starts with the prefix.</summary>
	public static string[] GetAllFiles(string[]? files, string prefix, bool ignoreCase) =>
		[.. (files ?? []).Where(file => Path.GetFileName(file).StartsWith(prefix, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))];

	/// <summary>
	/// The first asset of that type in the bundle file of that name (without its extension);
	/// a missing one throws FileNotFoundException when asked to, else gives null.
	/// </summary>
	public static T? InternalLoadAsset<T>(string[]? files, string name, bool throwIfMissing) where T : AssetStudio.Object
	{
		string? path = files?.FirstOrDefault(file => Path.GetFileNameWithoutExtension(file) == name);
		T? asset = path == null ? null : new SerializedFile(path).Objects.OfType<T>().FirstOrDefault();
		if (asset == null && throwIfMissing)
			throw new FileNotFoundException($"No {typeof(T).Name} in a file named '{name}'.");
		return asset;
	}
}
