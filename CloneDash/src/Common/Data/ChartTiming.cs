using System.Collections.Generic;

namespace CloneDash.Common.Data;

/// <summary>
/// Represent a class that includes all the timing for a chart.
/// </summary>
public readonly record struct ChartTiming(IReadOnlyList<TempoChange> TempoChanges, IReadOnlyList<TimeSignatureChange> TimeSignatureChanges);
