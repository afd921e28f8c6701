using System.Collections.Generic;
using Nucleus.Models;

namespace Nucleus.ModelEditor.UI;

/// <summary>
/// One row of the curve editor's timeline tree. A node can stand for
/// a whole aggregate part (mesh, pipeline, camera…), one timeline of
/// it, or one animated track of a timeline — each maps to a concrete
/// set of editor curves and its persisted key marks.
/// </summary>
public class TimelineRow
{
    public string Name = "";
    public RowKind Kind;
    public string Icon;
    public IEditorType Owner;
    public EditorTimeline Timeline;
    public KeyframeProperty? Property;
    /// <summary>
    /// Starts empty rather than null, so KeyCount and callers can read Length without a null check.
    /// </summary>
    public IFCurve[] Curves = System.Array.Empty<IFCurve>();
    public readonly List<TimelineRow> Children = new();
    public readonly List<KeyMark> Marks = new();
    public TimelineRow Parent;
    /// <summary>
    /// Counts only the first curve's keys, so rows whose curves differ in key count report the
    /// first one's; an empty Curves array reports zero instead of throwing.
    /// </summary>
    public int KeyCount => Curves.Length > 0 ? Curves[0].Count : 0;
}
