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
	void AddPublicFlags(PublicTextureFlags flags) { }
	void SetWrap(TextureWrap wrap) { }
	void SetFilter(TextureFilter filter) { }
	/// <summary>Makes sure the texture is on the GPU; the stand-in's textures always are.</summary>
	void Download() { }
}

public class Texture(Texture2D texture) : ITexture
{
	public Texture2D Handle { get; } = texture;
	private PublicTextureFlags flags;

	public bool HasPublicFlags(PublicTextureFlags wanted) => (flags & wanted) == wanted;
	public void AddPublicFlags(PublicTextureFlags added) => flags |= added;

	public void SetFilter(TextureFilter filter)
	{
		if (Handle.Id != 0)
			Raylib.SetTextureFilter(Handle, filter switch { TextureFilter.Bilinear => Raylib_cs.TextureFilter.Bilinear, TextureFilter.Trilinear => Raylib_cs.TextureFilter.Trilinear, _ => Raylib_cs.TextureFilter.Point });
	}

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
	/// <summary>Uploads a CPU image; an empty image, or no window, gives a blank texture.</summary>
	public ITexture CreateTexture(Nucleus.Common.Images.Image image, bool mipmaps = false)
	{
		if (!EngineCore.WindowOpen || image.Handle.Width == 0)
			return new Texture(default);
		return new Texture(Raylib.LoadTextureFromImage(image.Handle));
	}

	/// <summary>Loads an image file beside the program.</summary>
	public ITexture LoadTextureFromFile(string path, bool flipY = false)
	{
		string full = System.IO.Path.Combine(AppContext.BaseDirectory, path);
		if (!EngineCore.WindowOpen || !File.Exists(full))
			return new Texture(default);
		return new Texture(Raylib.LoadTexture(full));
	}
}
