/*
 * Declares small shared types for the dopesheet, export and viewport: the export format, the kinds
 * of dopesheet row and viewport item, and a key mark holding a time, colour, selected flag and
 * count.
 */
using Nucleus.Common;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Extensions;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;
using Nucleus.UI.Layout;

namespace Nucleus.ModelEditor.UI;

/// <summary>exports are written as binary files or readable JSON</summary>
public enum ExportType { Binary, JSON }

/// <summary>A row in the dopesheet: the overview, a group, or one (sub)property track.</summary>
public enum RowKind { Overview, Group, Property }
public enum ViewportItemKind { Bones, Images, Others }
public struct KeyMark
{
    public double Time;
    public Color Color;
    public bool Selected;
    public int Count;
}
