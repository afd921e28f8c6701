using System.Numerics;

namespace CloneDash.Compatibility.Unity;

/// <summary>
/// Settings of a Unity UI canvas.
/// </summary>
public record UnityCanvasSettings(string Source, bool Perspective, float FieldOfView, float PlaneDistance, Vector2 ReferenceResolution, float MatchWidthOrHeight);
