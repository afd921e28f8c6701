/*
 * Film grain shader pass that loads scratch and dust textures from the streaming assets once
 * during Initialize. It binds whichever textures were found each time the shader is activated, and
 * each frame it feeds conductor time as uTime and Value as uStrength. A texture that is absent
 * stays null and is never bound, so the shader runs without it instead of failing.
 */
using AssetStudio;
using CloneDash.Common.Game;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using Nucleus;
using Nucleus.Common.Graphics;
using Nucleus.ManagedMemory;

namespace CloneDash.MD1_Compat.Game.Events;

public class FilmGrainScreenEffect : ShaderScreenEffect
{
    private ITexture? OldFilmDustTex;
    private ITexture? OldFilmScratchesTex;

    public FilmGrainScreenEffect() : base("filmgrain")
    { }

    public override void Initialize()
    {
        // The base setup runs first, before the extra textures are loaded.
        base.Initialize();

        OldFilmScratchesTex = LoadOldFilmTexture("ScratchesTex");
        OldFilmDustTex = LoadOldFilmTexture("DustTex");
    }

    protected override void OnShaderActivated(IShader shader)
    {
        if (OldFilmScratchesTex != null)
            shader.SetTexture("uScratchesTex", OldFilmScratchesTex);
        if (OldFilmDustTex != null)
            shader.SetTexture("uDustTex", OldFilmDustTex);
    }

    protected override bool SetUniforms(IShader shader)
    {
        if (Value <= 0)
            return false;
        shader.SetUniform("uTime", (float)Conductor.GetTime());
        shader.SetUniform("uStrength", (float)Value * 1f);
        
        return true;
    }

    /// <summary>
    /// Finds a Texture2D by asset name and converts it for the current level. It sets Repeat
    /// wrapping so coordinates outside 0 to 1 tile the image. It returns null when no asset has
    /// that name.
    /// </summary>
    private ITexture? LoadOldFilmTexture(string name)
    {
        Texture2D? assetTex = MuseDash1Compatibility.StreamingAssets.FindAssetByName<Texture2D>(name);
        if (assetTex == null)
            return null;
        
        var tex = UnityAssetUtils.ConvertTexture(EngineCore.Level, assetTex);
        tex.SetWrap(TextureWrap.Repeat);
        return tex;
    }
}
