/*
 * Moves its object away from the world position captured in Awake by the sum of offsets from its
 * own MuseDash1Scrollable components. Awake must run before Update.
 */
using CloneDash.Compatibility.Unity;
using System.Numerics;

namespace CloneDash.Scenes;

public class MuseDash1OffsetGroup(bool ignoreZ) : SceneComponent
{
    public readonly bool IgnoreZ = ignoreZ;

    private Vector3 origin;

    public override void Awake()
    {
        Transform.GetWorldPosition(out var x, out var y, out var z);
        origin = new Vector3(x, y, z);
    }

    public override SceneComponent Clone()
    {
        return new MuseDash1OffsetGroup(IgnoreZ);
    }

    public void Update()
    {
        var offset = Vector2.Zero;
        foreach (var scrollable in Object.GetComponents<MuseDash1Scrollable>())
            offset += scrollable.GetOffset();

        Transform.GetWorldPosition(out _, out _, out var z);
        // With IgnoreZ set, the current Z is kept; otherwise Z returns to the captured origin.
        Transform.SetWorldPosition(origin.X + offset.X, origin.Y + offset.Y, IgnoreZ ? z : origin.Z);
    }
}
