/*
 * Scanline pass that runs only while Value is positive. Value only gates it: uStrength stays 0.3
 * and uTime follows the conductor clock.
 */
using CloneDash.Common.Game;
using Nucleus.ManagedMemory;

namespace CloneDash.MD1_Compat.Game.Events;

public class ScanlinesScreenEffect : ShaderScreenEffect
{
    public ScanlinesScreenEffect() : base("scanlines")
    { }

    protected override bool SetUniforms(IShader shader)
    {
        if (Value <= 0)
            return false;
        shader.SetUniform("uTime", (float)Conductor.GetTime());
        shader.SetUniform("uStrength", 0.3f);
        
        return true;
    }
}
