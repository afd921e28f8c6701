/*
 * Registers the ui_canvas_report console variable, off by default with "0", which per its help
 * text turns on a logged report of each Unity canvas when it is imported.
 */
using Nucleus;
using Nucleus.Commands;
using Nucleus.Models;

namespace CloneDash.Compatibility.Unity;

[MarkForStaticConstruction]
public static class UnityCanvasConVars
{
    public static ConVar ui_canvas_report = new(nameof(ui_canvas_report), "0",
        FCvar.None,
        "Logs a report of every Unity canvas when it is imported: each node, where its data came from, and which animation bindings were mapped.");
}
