/*
 * Schedules a one-time restart of a boss bomb effect's particle systems after the boss enters or
 * changes its attack action. Awake looks up the VFX object and the bomb object by imported ID.
 * Enter and ActionChanged set bombAt relative to the running time. Update advances time and, once
 * bombAt is reached, restarts the bomb's particle systems and disarms. A bombAt of double.MaxValue
 * means nothing is pending, so a later scheduling call overwrites an earlier one.
 */
using CloneDash.Compatibility.Unity;

namespace CloneDash.Scenes;

public class MuseDash1BossActionEffect : SceneComponent
{
    public const double BOMB_AFTER_CHANGE = 0.167;
    public const double BOMB_AFTER_ENTER = 0.67;
    public const double BOMB_AFTER_FAR_ATTACK = 0.33;
    public const string ENTER_STATE = "Play12BossEffect";

    public readonly long BombEffectID;
    public readonly long VfxObjectID;

    private SceneObject? bomb;
    /// <summary>
    /// Absolute time of the next bomb restart, in the units of dt summed into time; double.MaxValue
    /// disarms it.
    /// </summary>
    private double bombAt;
    private double time;
    private SceneObject? vfx;

    public MuseDash1BossActionEffect(long vfxObject, long bombEffect)
    {
        BombEffectID = bombEffect;
        VfxObjectID = vfxObject;
        bombAt = double.MaxValue;
    }

    public override void Awake()
    {
        vfx = Object.Scene.FindImportedObject(VfxObjectID);
        bomb = Object.Scene.FindImportedObject(BombEffectID);
    }

    public override SceneComponent Clone()
    {
        return new MuseDash1BossActionEffect(VfxObjectID, BombEffectID);
    }

    public void Enter(bool firstEntrance)
    {
        // Without a resolved VFX object, nothing is activated and any pending bomb stays as it is.
        if (vfx is null)
            return;

        vfx.Active = true;
        if (firstEntrance)
        {
            foreach (var animator in vfx.GetComponents<SceneAnimator>())
                animator.Play(ENTER_STATE);
            bombAt = double.MaxValue;
        }
        else
        {
            // On a re-entry the bomb fires BOMB_AFTER_ENTER later, so time 10 gives bombAt 10.67.
            bombAt = time + BOMB_AFTER_ENTER;
        }
    }

    public void ActionChanged(string action)
    {
        // Only these action names schedule a bomb; any other name leaves bombAt unchanged.
        double? delay = action switch
        {
            "boss_far_atk_2_start" => BOMB_AFTER_FAR_ATTACK,
            "boss_far_atk_1_end" or "boss_far_atk_2_end" or
                "atk_1_to_2" => BOMB_AFTER_CHANGE,
            _ => null
        };

        if (delay.HasValue)
            bombAt = time + delay.Value;
    }

    public void Update(float dt)
    {
        time += dt;
        if (time < bombAt)
            return;

        // Disarming before the restart makes each scheduling fire only once.
        bombAt = double.MaxValue;
        if (bomb is not null)
            Restart(bomb);
    }

    /// <summary>
    /// Walks the object and all its descendants depth-first and restarts every particle system
    /// found.
    /// </summary>
    private static void Restart(SceneObject obj)
    {
        foreach (var particle in obj.GetComponents<SceneParticleSystem>())
            particle.Restart();

        foreach (var child in obj.Transform.Children)
            Restart(child.Object);
    }
}
