/*
 * Stand-in for the engine: textures loaded from image files (Raylib textures once a window is
 * open; headless, or for a missing file, a texture with no image), and a named region of a
 * texture atlas.
 */
using Raylib_cs;

namespace Nucleus.Common.Graphics
{
	public interface ITexture
	{
		uint GetTextureHandle();
		float GetWidth();
		float GetHeight();
	}

	public interface ITextureManager
	{
		ITexture LoadTextureFromFile(ReadOnlySpan<char> path);
	}

	/// <summary>Each file is loaded once and kept.</summary>
	internal sealed class FileTextureManager : ITextureManager
	{
		private readonly Dictionary<string, FileTexture> loaded = [];

		public ITexture LoadTextureFromFile(ReadOnlySpan<char> path)
		{
			string key = path.ToString();
			if (!loaded.TryGetValue(key, out FileTexture? texture))
			{
				string file = Path.Combine(EnginePaths.Root, "assets", key);
				texture = new FileTexture(EngineCore.WindowOpen && File.Exists(file) ? Raylib.LoadTexture(file) : null);
				loaded[key] = texture;
			}
			return texture;
		}
	}

	internal sealed class FileTexture(Texture2D? texture) : ITexture
	{
		public Texture2D? Texture => texture;
		public uint GetTextureHandle() => texture?.Id ?? 0;
		public float GetWidth() => texture?.Width ?? 0;
		public float GetHeight() => texture?.Height ?? 0;
	}
}

namespace Nucleus.Common
{
	public static partial class CommonDependencies
	{
		public static readonly Graphics.ITextureManager textures = new Graphics.FileTextureManager();
	}
}

namespace Nucleus.Common.Models
{
	public interface IModelAtlasRegion;
}
