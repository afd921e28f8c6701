/*
 * Chromatic aberration pass whose uOffset is Value times 4 pixels, as a fraction of the render
 * texture width, or of 1920 when there is none. For example, Value 1 at 1920 wide gives about
 * 0.00208.
 */
using CloneDash.Common.Game;
using Nucleus.ManagedMemory;

namespace CloneDash.MD1_Compat.Game.Events;

public class ChromaticAberrationScreenEffect : ShaderScreenEffect
{
    public ChromaticAberrationScreenEffect() : base("chromatic_aberration")
    { }

    protected override bool SetUniforms(IShader shader)
    {
        if (Value <= 0)
            return false;
        var width = Effects.RenderTexture?.GetWidth() ?? 1920;
        shader.SetUniform("uOffset", (float)Value * 4 / width);
        
        return true;
    }
}
