/*
 * Gathers every MuseDash1Scrollable on its object and its active descendants when awakened, for
 * the scroll control to drive.
 */
using CloneDash.Compatibility.Unity;

namespace CloneDash.Scenes;

public class MuseDash1ScrollableGear : SceneComponent
{
    public readonly List<MuseDash1Scrollable> Scrollables = [];

    public override void Awake()
    {
        Scrollables.Clear();
        Collect(Object);
    }

    public override SceneComponent Clone()
    {
        return new MuseDash1ScrollableGear();
    }

    private void Collect(SceneObject obj)
    {
        // An inactive object leaves out its whole subtree, including any active children.
        if (!obj.Active) return;

        Scrollables.AddRange(obj.GetComponents<MuseDash1Scrollable>());
        foreach (var child in obj.Transform.Children)
            Collect(child.Object);
    }
}
