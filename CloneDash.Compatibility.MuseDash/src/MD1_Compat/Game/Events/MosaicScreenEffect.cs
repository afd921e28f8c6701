/*
 * Mosaic shader pass that returns false while Value is zero or negative. Otherwise uStrength is
 * Value times 0.05, so 1 gives 0.05. uResolution is the render texture size, or 1 by 1 when there
 * is none.
 */
using System.Numerics;
using CloneDash.Common.Game;
using Nucleus.ManagedMemory;

namespace CloneDash.MD1_Compat.Game.Events;

public class MosaicScreenEffect : ShaderScreenEffect
{
    public MosaicScreenEffect() : base("mosaic")
    { }

    protected override bool SetUniforms(IShader shader)
    {
        if (Value <= 0)
            return false;
        shader.SetUniform("uStrength", (float)Value * 0.05f);
        shader.SetUniform("uResolution", new Vector2((Effects.RenderTexture?.GetWidth() ?? 1), (float)(Effects.RenderTexture?.GetHeight() ?? 1)));
        
        return true;
    }
}
