/*
 * reports, per CalculateDelta call, how many degrees the pointer turned around the fixed target
 * since the previous call, then keeps that angle as the next baseline.
 */
using Nucleus.Types;

namespace Nucleus.ModelEditor;

public class RevolutionManager
{
    private float __initialAngle;
    private float __lastAngle;
    private Vector2F __targetPos;

    private float calculateAngle(Vector2F targetGridPos, Vector2F mouseGridPos)
    {
        var offset = mouseGridPos - targetGridPos;
        return NMath.ToDegrees(MathF.Atan2(offset.Y, offset.X));
    }

    public RevolutionManager(Vector2F targetPos, Vector2F gridPos)
    {
        __targetPos = targetPos;
        __initialAngle = calculateAngle(targetPos, gridPos);
        __lastAngle = __initialAngle;
    }

    public float CalculateDelta(Vector2F gridPos)
    {
        var angle = calculateAngle(__targetPos, gridPos);
        var delta = __lastAngle - angle;
        __lastAngle = angle;
        // a jump over 180 means Atan2 wrapped at the half-turn: last 170, now -170 gives 340,
        // corrected to -20.
        delta += (MathF.Abs(delta) > 180 ? delta > 0f ? -1 : 1 : 0) * 360;
        return delta;
    }
}
