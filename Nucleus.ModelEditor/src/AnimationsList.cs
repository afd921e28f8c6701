/*
 * Lists EditorAnimation items under the labels "animation" and "animations". It adds a New menu
 * with two entries: one opens the new-animation dialog for the active file and this list, and the
 * other opens the new-folder dialog for this list's Model with an empty string.
 */
namespace Nucleus.ModelEditor;

using Nucleus.Models;
using Nucleus.Types;
using Nucleus.UI;

public class AnimationsList : EditorList<EditorAnimation>
{
    public AnimationsList() : base( "animation", "animations" ) { }

    public override void BuildOperators( Panel buttons, PreUIDeterminations determinations )
    {
        PropertiesPanel.NewMenu(
                buttons,
                [
                    new PropertiesPanel.NewItemAction(
                        "Animation",
                        () => PropertiesPanel.NewAnimationDialog(
                                ModelEditor.Active.File,
                                this ) ),
                    new PropertiesPanel.NewItemAction(
                        "Folder",
                        () => AnimationFolder.NewFolderDialog(
                                this.Model,
                                "" ) ),
                ] );
    }
}
