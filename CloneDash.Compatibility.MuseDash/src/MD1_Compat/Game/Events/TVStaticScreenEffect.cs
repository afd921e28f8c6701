using System.Numerics;
using CloneDash.Common.Game;
using Nucleus.ManagedMemory;

namespace CloneDash.MD1_Compat.Game.Events;

public class TVStaticScreenEffect : ShaderScreenEffect
{
    public TVStaticScreenEffect() : base("tvstatic")
    { }

    protected override bool SetUniforms(IShader shader)
    {
        if (Value <= 0)
            return false;
        shader.SetUniform("uTime", (float)Conductor.GetTime());
        shader.SetUniform("uResolution", new Vector2((Effects.RenderTexture?.GetWidth() ?? 1), (float)(Effects.RenderTexture?.GetHeight() ?? 1)));
        
        return true;
    }
}
