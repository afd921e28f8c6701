/*
 * A component with no state that only clones itself as a fresh instance.
 */
using CloneDash.Compatibility.Unity;

namespace CloneDash.Scenes;

public class MuseDash1MikuBossAnimator : SceneComponent
{
    public override SceneComponent Clone()
    {
        return new MuseDash1MikuBossAnimator();
    }
}
