/*
 * Plain value types for a parsed MDCPMF chart: lanes, curve ops, BPM blocks, curve nodes and
 * timing points. MdcpmfConverter reads these to build notes, curves, tempo changes and time
 * remaps.
 */
namespace CloneDash.MuseDashCustomPlayCompatibility.Mdcpmf;

// MDCPMF data model.

public enum MdcpmfLane { None = 0, Road = 1, Air = 2, Middle = 3 }

public enum MdcpmfCurveOp { Straight = 0, Bezier = 1, EaseIn = 2, EaseOut = 3 }

public struct MdcpmfBpmBlock
{
    public double Time;
    public double BPM;
    public int Numerator;
    public int Denominator;
}

public struct MdcpmfCurveNode
{
    public MdcpmfCurveOp Op;
    public double Time;
    public double Value; // 0 = road, 0.5 = middle, 1 = air
}

public struct MdcpmfTiming
{
    public double Time;
    public double Value;
    /// <summary>
    /// The timing layer; MdcpmfConverter groups remap points per layer by this value.
    /// </summary>
    public int Layer;
}
