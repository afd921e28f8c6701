/*
 * Vignette pass that returns false while Value is zero or negative, and otherwise passes Value
 * unchanged as uStrength.
 */
using CloneDash.Common.Game;
using Nucleus.ManagedMemory;

namespace CloneDash.MD1_Compat.Game.Events;

public class VignetteScreenEffect : ShaderScreenEffect
{
    public VignetteScreenEffect() : base("vignette")
    { }

    protected override bool SetUniforms(IShader shader)
    {
        if (Value <= 0)
            return false;
        shader.SetUniform("uStrength", (float)Value);
        
        return true;
    }
}
