/*
 * Describes one layer that loops along a direction set by Angle in degrees. GetOffset turns
 * Progress, written by the scroll control, into a shift of (Anchor - 1 + Progress) * ScrollLength
 * along that direction. For example, Anchor 0.5, Progress 0.75 and length 4 give 1 unit. For a
 * group, Awake adds copies of each child one scaled ScrollLength ahead and one behind, so the loop
 * shows no gap.
 */
using CloneDash.Compatibility.Unity;
using System.Numerics;

namespace CloneDash.Scenes;

public class MuseDash1Scrollable(float scrollLength, float anchor, float angle, float speedFactor, bool isGroup,
    bool enabled) : SceneComponent
{
    public readonly float Anchor = anchor;
    public readonly float Angle = angle;
    public readonly bool Enabled = enabled;
    public readonly bool IsGroup = isGroup;
    public readonly float ScrollLength = scrollLength;
    public readonly float SpeedFactor = speedFactor;

    public float Progress;

    private bool cloned;

    private Vector2 Direction =>
        new(MathF.Cos((Angle) * MathF.PI / 180), MathF.Sin((Angle) * MathF.PI / 180));

    public override void Awake()
    {
        // The cloned flag stops a repeated Awake on this instance from copying the children again.
        if (!IsGroup || cloned) return;
        cloned = true;
        Transform.GetWorldScale(out var scaleX, out _);
        var offset = Direction * scaleX * ScrollLength;
        // The children are copied into an array first, so the copies parented to Transform are not
        // themselves copied.
        foreach (var child in Transform.Children.ToArray())
            foreach (var offsetDir in (int[])[1, -1])
            {
                var position = SceneObject.Instantiate(child.Object, Transform);
                position.Transform.LocalX = child.LocalX + offsetDir * offset.X;
                position.Transform.LocalY = child.LocalY + offsetDir * offset.Y;
            }
    }

    public override SceneComponent Clone()
    {
        return new MuseDash1Scrollable(ScrollLength, Anchor, Angle, SpeedFactor, IsGroup, Enabled);
    }

    public Vector2 GetOffset()
    {
        return Enabled ? Direction * ((Anchor - 1 + Progress) * ScrollLength) : Vector2.Zero;
    }
}
