/*
 * Holds the export choices that the export dialog edits and its run reads, kept on the editor file
 * between openings.
 */
using Nucleus.Models;
using Nucleus.Models.Runtime;
using System.Linq;
using System.Collections.Generic;

namespace Nucleus.ModelEditor.UI;

public class ExportSettings
{
    public ExportType Type;
    public string OutputFolder;
    public bool Warnings = true;
    public bool Pack = true;
    public AtlasPackSettings PackSettings = new();
    /// <summary>
    /// Model name + '/' + skin name entries omitted from the export.
    /// </summary>
    public HashSet<string> ExcludedSkins = new();

    /// <summary>
    /// Builds the key ExcludedSkins stores: model "Hero" with skin "Red" gives "Hero/Red".
    /// </summary>
    public static string SkinKey(EditorModel model, EditorSkin skin) => model.Name + "/" + skin.Name;
}
