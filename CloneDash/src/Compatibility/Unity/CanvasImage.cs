using System.Numerics;

using Nucleus.Common.Graphics;

namespace CloneDash.Compatibility.Unity;

/// <summary>
/// An image placed on a <see cref="UnityCanvasSettings">Unity UI canvas</see>.
/// </summary>
public class CanvasImage
{
    /// <summary>
    /// Border/corner values of the sprite (9-slice).
    /// </summary>
    public Vector4 Border;

    /// <summary>
    /// Display Colour. Default White;
    /// </summary>
    public Vector4 Color = Vector4.One;

    /// <summary>
    /// Clip fill amount (0 to 1).
    /// </summary>
    public float FillAmount = 1.0f;

    /// <summary>
    /// Preserve Image Aspect.
    /// </summary>
    public bool PreserveAspect;

    /// <summary>
    /// Name of the sprite in the atlas.
    /// </summary>
    public string SpriteName;

    /// <summary>
    /// Resolved sprite dimensions.
    /// </summary>
    public Vector2 SpriteSize;

    /// <summary>
    /// Path/source of the sprite atlas.
    /// </summary>
    public string SpriteSource;

    /// <summary>
    /// Resolved texture from the sprite atlas.
    /// </summary>
    public ITexture Texture;

    /// <summary>
    /// Name of the texture within the sprite atlas.
    /// </summary>
    public string TextureName;

    /// <summary>
    /// UV rect (X, Y, Width, Height) of the sprite within its texture.
    /// </summary>
    public Vector4 TextureRect;

    /// <summary>
    /// Trim offset of the sprite.
    /// </summary>
    public Vector2 TrimOffset;

    /// <summary>
    /// Image render type: 0 = Simple, 1 = Sliced, 2 = Tiled, 3 = Filled. Default Simple.
    /// </summary>
    public int Type;
}
