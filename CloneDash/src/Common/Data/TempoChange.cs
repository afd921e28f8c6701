/*
 * Holds one tempo change: its time, integer beat and BPM, with a readable ToString for logging.
 */
namespace CloneDash.Common.Data;

public struct TempoChange
{
    public double Time;
    public int Beat;
    public double BPM;

    public TempoChange(double time, int beat, double bpm)
    {
        Time = time;
        Beat = beat;
        BPM = bpm;
    }

    public override string ToString()
    {
        return $"Tempo Change [time: {Time}, beat {Beat}, bpm: {BPM}]";
    }
}
