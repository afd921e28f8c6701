/*
 * Sepia shader pass: SetUniforms returns false while Value is zero or negative, and otherwise sets
 * uStrength equal to Value, so 0.5 gives 0.5.
 */
using CloneDash.Common.Game;
using Nucleus.ManagedMemory;

namespace CloneDash.MD1_Compat.Game.Events;

public class SepiaScreenEffect : ShaderScreenEffect
{
    public SepiaScreenEffect() : base("sepia")
    { }

    protected override bool SetUniforms(IShader shader)
    {
        if (Value <= 0)
            return false;
        shader.SetUniform("uStrength", (float)Value * 1f);

        return true;
    }
}
