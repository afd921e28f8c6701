/*
 * Keeps the level's clock: the music's playhead, or a forced time while a seek replays the chart.
 * It converts measures to seconds through the chart's tempo and time-signature changes, and
 * updates the music stream every frame.
 */
using CloneDash.Common.Game;

using Nucleus.Entities;
using Nucleus.Types;

namespace CloneDash.Game;

public class Conductor : Entity, IConductor
{
	private readonly List<(double Time, int Beat, double BPM)> tempoChanges = [];
	private readonly List<(int Beat, float Percentage)> timeSignatureChanges = [];
	private double? forcedTime;
	private double musicTime;

	public MusicComponent Music { get; set; } = null!;
	public Action<double> SeekTo { get; set; } = null!;
	public PauseComponent Pause { get; set; } = null!;
	public Func<bool> CanSeek { get; set; } = () => true;

	/// <summary>Seconds of lead-in before the music's start.</summary>
	public double PreStartTime { get; set; }

	/// <summary>The chart time in seconds.</summary>
	public double Time => forcedTime ?? musicTime;

	/// <summary>The tempo in force at <see cref="Time"/>.</summary>
	public double BPM => TempoAt(Time).BPM;

	public double GetTime() => Time;

	public void AddTempoChange(double time, int beat, double bpm)
	{
		tempoChanges.Add((time, beat, bpm));
		tempoChanges.Sort((a, b) => a.Beat.CompareTo(b.Beat));
	}

	public void AddTimeSignatureChange(int beat, float percentage)
	{
		timeSignatureChanges.Add((beat, percentage));
		timeSignatureChanges.Sort((a, b) => a.Beat.CompareTo(b.Beat));
	}

	private (double Time, int Beat, double BPM) TempoAt(double time)
	{
		(double Time, int Beat, double BPM) current = tempoChanges.Count > 0 ? tempoChanges[0] : (0, 0, 120);
		foreach (var change in tempoChanges)
			if (change.Time <= time)
				current = change;
		return current;
	}

	/// <summary>
	/// The time at which a measure starts. A measure holds four beats times the time signature's
	/// percentage in force at its first beat.
	/// </summary>
	public double MeasureToSeconds(int measure)
	{
		double beat = 0;
		for (int i = 0; i < measure; i++)
		{
			float percentage = 1;
			foreach (var change in timeSignatureChanges)
				if (change.Beat <= beat)
					percentage = change.Percentage;
			beat += 4 * percentage;
		}
		return BeatToSeconds(beat);
	}

	private double BeatToSeconds(double beat)
	{
		(double Time, int Beat, double BPM) current = tempoChanges.Count > 0 ? tempoChanges[0] : (0, 0, 120);
		foreach (var change in tempoChanges)
			if (change.Beat <= beat)
				current = change;
		return current.Time + (beat - current.Beat) * 60 / current.BPM;
	}

	/// <summary>Holds the time at a value until RemoveForcedTime or InvalidateTime.</summary>
	public void ForceTimeTo(double time) => forcedTime = time;

	public void RemoveForcedTime() => forcedTime = null;

	/// <summary>Drops a forced time and reads the music's playhead anew, as after a seek.</summary>
	public void InvalidateTime()
	{
		forcedTime = null;
		musicTime = Music.IsValid() ? Music.GetPlayhead() : 0;
	}

	public override void Think(FrameState frameState)
	{
		if (!Music.IsValid())
			return;
		Music.Update();
		musicTime = Music.GetPlayhead();
	}
}
