/*
 * Lets the right-clicked item and the rest of the selection of its kind be moved under a new
 * parent in setup mode, trying each captured item on its own.
 */
using Nucleus.Types;

namespace Nucleus.ModelEditor.UI.Operators;

/// <summary>
/// While active, the next scene click re-parents the captured items onto the item
/// under the cursor (or onto nothing, for the root). The items captured are the
/// whole current selection of the same kind, not just the one right clicked.
/// </summary>
public class SetParentOperator : Operator
{
    private IEditorType? item;
    private IEditorType[] items = [];

    public override string Name => "Set Parent";
    public override bool OverrideSelection => true;
    /// <summary>
    /// When the right-clicked item is an attachment the new parent must be a slot; otherwise bones
    /// are the choices.
    /// </summary>
    public override Type[] SelectableTypes => item is EditorAttachment
        ? [typeof(EditorSlot)] : [typeof(EditorBone)];

    public override bool CanActivate(out string? reason)
    {
        reason = ModelEditor.Active.AnimationMode ? "Set Parent only works in setup mode." : null;
        return reason == null;
    }
    protected override void Activated()
    {
        // With no last-determined item nothing is captured, and HoverTest then accepts only the
        // empty click.
        item = UIDeterminations.Last;
        List<IEditorType> chosen = [];
        if (item != null)
            foreach (IEditorType candidate in UIDeterminations.Selected ?? [])
            {
                if (Kind(candidate) != Kind(item)) continue;
                chosen.Add(candidate);
            }
        items = [.. chosen];
        // If the selection holds nothing of the item's kind, the item alone is moved.
        if (items.Length == 0 && item != null) items = [item];
    }

    // 0 bone, 1 slot, 2 attachment, 3 anything else.
    private static int Kind(IEditorType editorType) => editorType switch
    {
        EditorBone => 0, EditorSlot => 1, EditorAttachment => 2, _ => 3
    };

    /// <summary>
    /// An empty click is always accepted; any other target must take at least one captured item.
    /// </summary>
    public override bool HoverTest(IEditorType? type)
        => type == null || items.Any(x => ModelEditor.Active.File.CanReparent(x, type));
    public override void Selected(ModelEditor editor, IEditorType? type)
    {
        // Items that can't go under the target are skipped while the rest still move.
        foreach (IEditorType candidate in items)
            if (editor.File.CanReparent(candidate, type))
                editor.File.Reparent(candidate, type);
    }
}
