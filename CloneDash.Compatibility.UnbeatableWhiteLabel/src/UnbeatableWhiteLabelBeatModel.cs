/*
 * Builds a scene from two root objects of another game's stage scene, finds the Beat and Quaver
 * objects inside them and keeps their animators. Callers pick an animation state with PlayBeat or
 * PlayQuaver, advance the scene with Update and draw one character at a screen position and scale.
 * A missing object stays null and is checked before use, so absent assets draw nothing.
 */
using CloneDash.Compatibility.Unity;
using Nucleus.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public sealed class UnbeatableWhiteLabelBeatModel : UnitySimScene
{
    private const string ASSIST = "Rhythm Assist";
    private const string PLAYER = "Rhythm Player";
    private const string STAGE_SCENE = "level4";
    private readonly SceneObject assist;
    private readonly SceneObject player;

    /// <summary>
    /// Order matters here. Both rigs are imported and activated before Find searches them, and the
    /// animators are read from the found objects. If a rig is missing, its character and animator
    /// stay null.
    /// </summary>
    public UnbeatableWhiteLabelBeatModel()
    {
        RenderSpriteMeshes = true;
        player = Import(PLAYER);
        assist = Import(ASSIST);
        Beat = Find(player, "Beat");
        Quaver = Find(assist, "Quaver");
        BeatAnimator = Beat?.GetComponent<SceneAnimator>();
        QuaverAnimator = Quaver?.GetComponent<SceneAnimator>();
        Place(player, 0, 0);
        Place(assist, 0, 0);
    }

    public SceneObject Beat { get; }
    public SceneAnimator BeatAnimator { get; }
    public SceneObject Quaver { get; }
    public SceneAnimator QuaverAnimator { get; }

    /// <summary>
    /// Searches depth-first by exact name, checking a node before its children. It returns null for
    /// a null root or when no descendant matches.
    /// </summary>
    public static SceneObject Find(SceneObject? root, string name)
    {
        if (root is null)
            return null!;

        if (root.Name == name)
            return root;

        foreach (SceneTransform child in root.Transform.Children)
            if (Find(child.Object, name) is { } found)
                return found;

        return null!;
    }

    /// <summary>
    /// Gives the seconds left in the current state, clamped at zero. A state of length 1.2 at time
    /// 0.5 gives 0.7, and at time 1.5 gives 0. A null animator or no current state gives 0.
    /// </summary>
    public static double TimeLeft(SceneAnimator? animator)
    {
        string? state = animator?.CurrentState;
        return state is null
            ? 0.0
            : Math.Max(0f, animator!.GetStateLength(state) - animator.Time);
    }

    public void PlayBeat(string state) => BeatAnimator?.Play(state);
    public void PlayQuaver(string state) => QuaverAnimator?.Play(state);

    public void RenderBeat(Vector2F position, float scale, bool flipX = false, float alpha = 1)
        => Render(player, Beat, position, scale, flipX, alpha);
    public void RenderQuaver(Vector2F position, float scale, bool flipX = false, float alpha = 1)
        => Render(assist, Quaver, position, scale, flipX, alpha);
    public void Update(double deltaTime) => RunThinkFuncs(deltaTime);

    private static void Place(SceneObject? obj, float x, float y)
    {
        if (obj is null)
            return;

        obj.Transform.LocalX = x;
        obj.Transform.LocalY = y;
        obj.Transform.LocalZ = 0;
    }

    private SceneObject Import(string name)
    {
        SceneObject? obj = ImportGameObject(UnbeatableWhiteLabelCompatibility.FindRootGameObject(STAGE_SCENE, name), null);
        if (obj is not null)
            Activate(obj);
        return obj!;
    }

    /// <summary>
    /// Marks the object and every descendant active, parents before children. It wakes each one and
    /// adds each of its animators to the inherited list.
    /// </summary>
    private void Activate(SceneObject obj)
    {
        obj.Active = true;
        obj.Awake();
        foreach (SceneAnimator animator in obj.GetComponents<SceneAnimator>())
            animators.Add(animator);
        foreach (SceneTransform child in obj.Transform.Children)
            Activate(child.Object);
    }

    private void Render(SceneObject? root, SceneObject? character, Vector2F position, float scale, bool flipX, float alpha)
    {
        var renderer = character?.GetComponent<SceneSpriteRenderer>();
        if (root is null || renderer is null)
            return;

        renderer.FlipX = flipX;
        renderer.Color = new System.Numerics.Vector4(1, 1, 1, alpha);
        // Flushing before the push keeps earlier draws free of this transform. Flushing again
        // before the pop draws the sprite while the transform still applies.
        Raylib_cs.Rlgl.DrawRenderBatchActive();
        Raylib_cs.Rlgl.PushMatrix();
        Raylib_cs.Rlgl.Translatef(position.X, position.Y, 0);
        Raylib_cs.Rlgl.Scalef(scale, scale, 1);
        renderer.Render(this);
        Raylib_cs.Rlgl.DrawRenderBatchActive();
        Raylib_cs.Rlgl.PopMatrix();
    }
}
