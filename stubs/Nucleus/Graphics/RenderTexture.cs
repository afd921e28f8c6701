/*
 * Stand-in for the engine: offscreen render targets and fragment shaders over Raylib. Without a
 * window nothing is created on the GPU: such a render texture only keeps its size, and shaders are
 * not loaded. A render texture keeps the 2D camera in use while drawn into.
 */
using System.Numerics;
using Nucleus.Common.Graphics;
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus.Common.Graphics
{
	public enum ImageFormat
	{
		Undefined,
		R8G8B8A8,
	}

	public interface IRenderTexture : IDisposable
	{
		uint GetTextureHandle();
	}

	public interface ITextureManager
	{
		IRenderTexture CreateRenderTexture(int width, int height, int channels, bool mipmaps, ImageFormat format = ImageFormat.R8G8B8A8);
		ITexture LoadTextureFromFile(string path, bool flipY = false);
		ITexture LoadTextureFromFile(ReadOnlySpan<char> path) => LoadTextureFromFile(path.ToString());
	}

	public partial class TextureManager : ITextureManager
	{
		public IRenderTexture CreateRenderTexture(int width, int height, int channels, bool mipmaps, ImageFormat format = ImageFormat.R8G8B8A8) =>
			new Nucleus.ManagedMemory.RenderTexture(width, height);
	}
}

namespace Nucleus.ManagedMemory
{
	public class RenderTexture : IRenderTexture
	{
		private readonly RenderTexture2D target;
		private readonly int width;
		private readonly int height;

		public RenderTexture(int width, int height)
		{
			this.width = width;
			this.height = height;
			if (EngineCore.WindowOpen)
				target = Raylib.LoadRenderTexture(width, height);
		}

		public Texture2D Texture => target.Texture;
		public uint Framebuffer => target.Id;
		public float GetWidth() => width;
		public float GetHeight() => height;
		public uint GetTextureHandle() => target.Texture.Id;

		/// <summary>Drawing goes into the texture, still through the 2D camera in use, if any.</summary>
		public void Begin()
		{
			if (target.Id == 0)
				return;
			Matrix4x4 view = Rlgl.GetMatrixModelview();
			Raylib.BeginTextureMode(target);
			Rlgl.MultMatrixf(view);
		}

		public void End() { if (target.Id != 0) Raylib.EndTextureMode(); }

		/// <summary>Draws the texture into a rectangle; a negative height flips it, as render targets are upside down.</summary>
		public void Draw(Rectangle source, Vector2F position, Nucleus.Common.Types.Color color)
		{
			if (target.Id != 0)
				Raylib.DrawTextureRec(target.Texture, source, position, color);
		}

		public void Dispose()
		{
			if (target.Id != 0)
				Raylib.UnloadRenderTexture(target);
		}
	}

	public interface IShader
	{
		void Activate();
		void Deactivate();
		void SetUniform(string name, float value);
		void SetUniform(string name, Vector2 value);
		void SetTexture(string name, ITexture texture);
	}

	public class Shader(Raylib_cs.Shader shader) : IShader
	{
		public void Activate() => Raylib.BeginShaderMode(shader);
		public void Deactivate() => Raylib.EndShaderMode();
		public void SetUniform(string name, float value) => Raylib.SetShaderValue(shader, Raylib.GetShaderLocation(shader, name), value, ShaderUniformDataType.Float);
		public void SetUniform(string name, Vector2 value) => Raylib.SetShaderValue(shader, Raylib.GetShaderLocation(shader, name), value, ShaderUniformDataType.Vec2);
		public void SetTexture(string name, ITexture texture) =>
			Raylib.SetShaderValueTexture(shader, Raylib.GetShaderLocation(shader, name), new Texture2D { Id = texture.GetTextureHandle(), Width = texture.GetWidth(), Height = texture.GetHeight(), Mipmaps = 1, Format = PixelFormat.UncompressedR8G8B8A8 });
	}

	/// <summary>A level's shaders, loaded from the folder a path ID names (beside the program).</summary>
	public class ShaderManager
	{
		public IShader? LoadFragmentShaderFromFile(string pathID, string file)
		{
			string path = System.IO.Path.Combine(AppContext.BaseDirectory, pathID, file);
			if (!EngineCore.WindowOpen || !File.Exists(path))
				return null;
			return new Shader(Raylib.LoadShader(null, path));
		}
	}
}
