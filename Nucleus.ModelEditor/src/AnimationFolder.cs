/*
 * Represents one animation folder of a model, known only by its "/"-separated path. Its name,
 * parent and name-clash check are all worked out from that path by the static string helpers.
 * Renames and new items go through the active file, and each failed creation can reopen its own
 * dialog for a retry.
 */
using System;
using Nucleus.ModelEditor.UI;
using Nucleus.UI;
using static Nucleus.ModelEditor.ModelEditor;

namespace Nucleus.ModelEditor
{
    /// <summary>
    /// A folder inside an <see cref="EditorModel"/>'s animation list, addressed by a
    /// "/"-separated path.
    /// </summary>
    public class AnimationFolder : IEditorType
    {
        public EditorModel Model { get; set; }

        /// <summary>
        /// The folder's path; which, for a top-level folder, is simply its name.
        /// </summary>
        public string Path { get; set; } = "";

        public EditorModel GetModel() => Model;

        public string SingleName => "folder";
        public string PluralName => "folders";

        public bool Hovered { get; set; }
        public bool Selected { get; set; }
        public bool Hidden { get; set; }

        /// <summary>
        /// The shown name is the last path component, so "walk/run" shows as "run".
        /// </summary>
        public string GetName() => Leaf(Path);

        public bool CanHide() => false;
        public bool CanRename() => true;

        /// <summary>
        /// The active file does the rename from the current path; this method itself never assigns
        /// Path.
        /// </summary>
        public EditorResult Rename(string newName) => Active.File.RenameAnimationFolder(Model, Path, newName);

        /// <summary>
        /// Only siblings can clash: for Path "a/b" and name "c", the path tested is "a/c"; for
        /// top-level "b" it is just "c".
        /// </summary>
        public bool IsNameTaken(string name) =>
            Active.File.AnimationFolderPaths(Model).Contains(Join(Parent(Path), name));

        public void BuildOperators(Panel buttons, PreUIDeterminations determinations)
        {
            // Both actions pass this folder's Path, so the new animation or subfolder is created
            // inside this folder.
            PropertiesPanel.NewMenu(buttons, [
                new PropertiesPanel.NewItemAction("Animation", () => NewAnimationDialog(Model, Path)),
                new PropertiesPanel.NewItemAction("Folder", () => NewFolderDialog(Model, Path)),
            ]);
        }



        /// <summary>The last component of a "/"-separated folder path.</summary>
        public static string Leaf(string path) =>
            path.Contains('/') ? path.Substring(path.LastIndexOf('/') + 1) : path;

        /// <summary>The folder containing <paramref name="path"/>; "" for a top-level folder.</summary>
        public static string Parent(string path) =>
            path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : "";

        /// <summary>A folder and one name inside it; "" being the model's own root.</summary>
        public static string Join(string folder, string name) =>
            folder.Length == 0 ? name : folder + "/" + name;
        public static void NewFolderDialog(EditorModel model, string parent)
        {
            EditorDialogs.TextInput("New Folder", "Enter the name for the new folder.", "", true, name =>
            {
                // With parent "" Join returns the bare name, making a top-level folder.
                var created = Active.File.AddAnimationFolder(model, Join(parent, name.ToString()));

                // Confirming the error reopens the same dialog with the same model and parent;
                // cancelling drops the entry.
                if (!created.Succeeded)
                    EditorDialogs.ConfirmAction("Folder creation error", created.Reason, useCancel: true,
                        onConfirm: () => NewFolderDialog(model, parent));
            });
        }

        public static void NewAnimationDialog(EditorModel model, string folder)
        {
            EditorDialogs.TextInput("New Animation", "Enter the name for the new animation.", "", true, name =>
            {
                var created = Active.File.AddAnimation(model, Join(folder, name.ToString()));

                if (created.Failed)
                {
                    EditorDialogs.ConfirmAction("Animation creation error", created.Reason, useCancel: true,
                        onConfirm: () => NewAnimationDialog(model, folder));
                    // Confirming reopens the dialog for the same folder; nothing else is done
                    // after a failed creation.
                    return;
                }
            });
        }
    }
}
