/*
 * Stand-in for the engine: GPU textures. A file that is missing, or any texture made without a
 * window, gives a blank texture that draws nothing.
 */
using Raylib_cs;

namespace Nucleus.Common.Graphics;

public interface ITexture : IDisposable
{
	int GetWidth();
	int GetHeight();
	uint GetTextureHandle();
	bool IsValid();
	bool HasPublicFlags(PublicTextureFlags flags) => false;
	void SetWrap(TextureWrap wrap) { }
	/// <summary>Makes sure the texture is on the GPU; the stand-in's textures always are.</summary>
	void Download() { }
}

public class Texture(Texture2D texture) : ITexture
{
	public Texture2D Handle { get; } = texture;

	public int GetWidth() => Handle.Width;
	public int GetHeight() => Handle.Height;
	public uint GetTextureHandle() => Handle.Id;
	public bool IsValid() => Handle.Id != 0;

	public void Dispose()
	{
		if (Handle.Id != 0)
			Raylib.UnloadTexture(Handle);
	}
}

public partial class TextureManager
{
	/// <summary>Loads an image file beside the program.</summary>
	public ITexture LoadTextureFromFile(string path, bool flipY = false)
	{
		string full = System.IO.Path.Combine(AppContext.BaseDirectory, path);
		if (!EngineCore.WindowOpen || !File.Exists(full))
			return new Texture(default);
		return new Texture(Raylib.LoadTexture(full));
	}
}
