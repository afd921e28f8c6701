/*
 * The animation playhead: the current time (in seconds; set in frames of the reference rate), the
 * play direction and the loop the animation views show.
 */
namespace Nucleus.ModelEditor;

public class TimelineManager
{
	public double GetReferenceFPS() => 30;

	/// <summary>The playhead in seconds.</summary>
	public double Frame { get; private set; }

	/// <summary>-1, 0 or 1: playing backwards, stopped, playing forwards.</summary>
	public int PlayDirection { get; set; }
	public bool Repeat { get; set; }
	/// <summary>Whether keys are shown held, without interpolation between them.</summary>
	public bool Stepped { get; set; }
	/// <summary>The loop's ends, in frames.</summary>
	public double? LoopStart { get; set; }
	public double? LoopEnd { get; set; }

	public event Action<TimelineManager, double>? FrameChanged;
	public event Action<TimelineManager, double>? FrameElapsed;

	/// <summary>The playhead in seconds.</summary>
	public double GetPlayhead() => Frame;

	/// <summary>The playhead in frames, as the views show it.</summary>
	public double GetVisualPlayhead() => Frame * GetReferenceFPS();

	/// <summary>Moves the playhead to a frame.</summary>
	public void SetFrame(double frame)
	{
		Frame = Math.Max(0, frame) / GetReferenceFPS();
		FrameChanged?.Invoke(this, Frame);
		ModelEditor.Active?.QueueAnimationUpdate();
	}
}
