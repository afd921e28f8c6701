/*
 * Holds the data for one imported tween on a canvas element. This covers timing (Delay, Duration,
 * Loops, LoopType), easing through either Ease or the sampled EaseCurve, and end values as a
 * float, Vector2, Vector3 and Vector4. EaseCurve starts as an empty list, and each entry pairs an
 * offset with three coefficients named a, h and k. The last four fields are internal, so only this
 * assembly can read or set the playback state kept with the imported data.
 */
using System.Numerics;

namespace CloneDash.Compatibility.Unity;

/// <summary>
/// A tween animation driving a canvas element's properties over time.
/// </summary>
public class CanvasTween
{
    /// <summary>
    /// The Animation Type.
    /// </summary>
    public int AnimationType;

    /// <summary>
    /// Whether the tween begins playing automatically.
    /// </summary>
    public bool AutoPlay;

    /// <summary>
    /// Delay before the tween starts, in seconds.
    /// </summary>
    public float Delay;

    /// <summary>
    /// Sampled points of the ease curve.
    /// </summary>
    public List<(float offset, float a, float h, float k)> EaseCurve = [];

    /// <summary>
    /// Duration of the animation, in seconds.
    /// </summary>
    public float Duration;

    /// <summary>
    /// Easing mode.
    /// </summary>
    public int Ease;

    /// <summary>
    /// Ending vector4 values for this tween.
    /// </summary>
    public Vector4 EndColor;

    /// <summary>
    /// Ending float value.
    /// </summary>
    public float EndFloat;

    /// <summary>
    /// Ending vector2 value, for tweens that use some of that.
    /// </summary>
    public Vector2 EndVector2;

    /// <summary>
    /// Ending vector3 value, for tweens that use some of that.
    /// </summary>
    public Vector3 EndVector3;

    /// <summary>
    ///  Whether the tween is a From or To tween.
    /// </summary>
    public bool IsFrom;

    /// <summary>
    /// Whether the tween's start state is relative to the element's current values.
    /// </summary>
    public bool IsRelative;

    /// <summary>
    /// Number of loops for the tween.
    /// </summary>
    public int Loops;

    /// <summary>
    /// Loop type: 0 = Restart, 1 = Yoyo, 2 = Incremental.
    /// </summary>
    public int LoopType;

    /// <summary>
    /// Misc. Bool Value.
    /// </summary>
    public bool OptionalBool;

    /// <summary>
    /// The Animation Target.
    /// </summary>
    public int TargetType;

    /// <summary>
    /// Indicates whether the animation has already been started.
    /// </summary>
    internal bool Started;
    /// <summary>
    /// Stored as a double, unlike the float Delay and Duration fields.
    /// </summary>
    internal double StartTime;
    /// <summary>
    /// From and To are Vector4, the widest of the end-value shapes, so one pair has room for any of
    /// them.
    /// </summary>
    internal Vector4 From;
    internal Vector4 To;
}
