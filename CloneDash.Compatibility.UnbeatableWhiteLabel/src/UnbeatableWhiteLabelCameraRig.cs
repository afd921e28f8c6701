/*
 * Drives a 2D camera that follows the player. Two second-order systems ease the horizontal offset
 * toward the player's side, or toward 0 when centred, and ease the distance between the side and
 * centre values. The eased distance is then turned into a zoom so that a fixed world height fills
 * the window.
 */
using CloneDash.Common.Game;
using CloneDash.Unbeatable.Internal;
using Nucleus;
using System.Numerics;
using Nucleus.Types;
using Raylib_cs;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelCameraRig : ICameraRig {

    private UnbeatableWhiteLabelPlayerComponent player;

    private const float CENTER_DISTANCE = 8f;
    private const float SIDE_DISTANCE = 6f;
    private const float SIDE_X = 5.5f;
    private const float TARGET_Y = 2f;
    private readonly SecondOrderSystem cameraDistance;

    private readonly SecondOrderSystem cameraX;

    /// <summary>
    /// World height visible per unit of distance, for a view whose half-angle is 0.5235988 radians
    /// (π/6): 2·tan(π/6) ≈ 1.1547.
    /// </summary>
    private static readonly float ViewHeightPerDistance = 2f * MathF.Tan(0.5235988f);

    public UnbeatableWhiteLabelCameraRig(UnbeatableWhiteLabelPlayerComponent player) {
        this.player = player;
        // Both systems start at the side values so the first frame does not swing in from zero.
        this.cameraDistance = new SecondOrderSystem(1.5f, 1f, 0f, SIDE_DISTANCE);
        this.cameraX = new SecondOrderSystem(1.5f, 1f, 0f, SIDE_X);
        Distance = SIDE_DISTANCE;
        X = SIDE_X;
    }
    
    public float Distance { get; private set; }
    public float X { get; private set; }
    public float Y => TARGET_Y;

    public void CalcView2D(FrameState frameState, ref Camera2D cam) {
        X = cameraX.Update(player.CameraCentered ? 0f : player.Side.Pick(-SIDE_X, SIDE_X));
        Distance = cameraDistance.Update(player.CameraCentered ? CENTER_DISTANCE : SIDE_DISTANCE);
        // Zoom is pixels per world unit. With a window height of 1080 and Distance 6, the visible
        // height is 6 × 1.1547 ≈ 6.93 units, so the zoom is about 155.9.
        cam.Zoom = frameState.WindowHeight / (Distance * ViewHeightPerDistance);
        cam.Rotation = 0f;
        cam.Offset = new Vector2(frameState.WindowWidth / 2, frameState.WindowHeight / 2);
        // The world Y is negated so the camera aims TARGET_Y units above the ground in screen
        // space.
        cam.Target = new Vector2(X, -TARGET_Y);
    }
}
