/*
 * Binds the weights panel's mesh to a bone picked in the viewport or outliner.
 */
namespace Nucleus.ModelEditor;

/// <summary>
/// While active, picking a bone binds the active mesh of the weights panel to it through
/// MeshWeights.Bind, as one undo step.
/// </summary>
public class BindOperator : Operator
{
    public override string Name => "Bind";
    public override bool OverrideSelection => true;
    public override Type[] SelectableTypes => [typeof(EditorBone)];

    public override bool CanActivate(out string? reason)
    {
        reason = ModelEditor.Active.Weights.ActiveAttachment == null ? "Bind needs a mesh chosen in the Weights view." : null;
        return reason == null;
    }

    public override void Selected(ModelEditor editor, IEditorType? type)
    {
        if (type is not EditorBone bone || editor.Weights.ActiveAttachment is not { } mesh) return;
        editor.Actions.TrackMesh(mesh);
        MeshWeights.Bind(mesh, [bone]);
    }
}
