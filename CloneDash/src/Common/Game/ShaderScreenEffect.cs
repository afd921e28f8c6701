/*
 * Screen effect that runs a named fragment shader over the frame. Initialize loads the shader from
 * the shaders folder, and each Render asks the subclass to set uniforms. If SetUniforms returns
 * true, the read texture is drawn through the shader into the write texture. The two textures are
 * then swapped so the next effect reads the shaded image.
 */
namespace CloneDash.Common.Game;

using Nucleus;
using Nucleus.Engine;
using Nucleus.ManagedMemory;
using Nucleus.Types;
using Raylib_cs;

public abstract class ShaderScreenEffect : ScreenEffect {
	private Nucleus.ManagedMemory.IShader Shader;

	private string shaderName;

	protected abstract bool SetUniforms(IShader shader);

	protected ShaderScreenEffect(string shaderName) {
		this.shaderName = shaderName;
	}

	public override void Initialize() {
		this.Shader = this.Level.Shaders.LoadFragmentShaderFromFile("shaders", this.shaderName + ".fs");
	}

	public override void Render(FrameState frameState, ref Nucleus.ManagedMemory.RenderTexture read, ref Nucleus.ManagedMemory.RenderTexture write) {
		var shader = this.Shader;
		if (shader == null) {
			return;
		}

		var useShader = this.SetUniforms(shader);
		if (!useShader) {
			return;
		}

		// Flushes pending draws into the current target before switching framebuffers.
		Rlgl.DrawRenderBatchActive();
		Rlgl.EnableFramebuffer(write.Framebuffer);
		Rlgl.ClearScreenBuffers();

		shader.Activate();
		this.OnShaderActivated(shader);

		Raylib.DrawTextureRec(read.Texture, new Rectangle(0, 0, read.GetWidth(), -read.GetHeight()), System.Numerics.Vector2.Zero, Nucleus.Common.Types.Color.White);
		shader.Deactivate();

		Rlgl.DrawRenderBatchActive();
		Rlgl.EnableFramebuffer(0);
		// Restores the window viewport after drawing to the offscreen framebuffer.
		Rlgl.Viewport(0, 0, (int)EngineCore.Window.Size.W, (int)EngineCore.Window.Size.H);

		var temp = write;
		write = read;
		read = temp;
	}

	protected virtual void OnShaderActivated(IShader shader) { }
}
