/*
 * The animation playhead: the current time (in seconds; set in frames of the reference rate), the
 * play direction and the loop the animation views show; while playing it moves on each frame.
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

	/// <summary>While playing, moves the playhead on by <paramref name="seconds"/> in the play direction:
	/// round the loop when one is set, else to the animation's <paramref name="end"/> (in seconds),
	/// starting over there when Repeat is on and stopping otherwise.</summary>
	public void Advance(double seconds, double end)
	{
		if (PlayDirection == 0)
			return;
		bool loops = LoopStart != null || LoopEnd != null || Repeat;
		double from = (LoopStart ?? 0) / GetReferenceFPS(), to = LoopEnd is { } loopEnd ? loopEnd / GetReferenceFPS() : end;
		double frame = Frame + seconds * PlayDirection;
		if (to <= from)
		{
			frame = from;
			PlayDirection = 0;
		}
		else if (loops && (frame < from || frame > to))
			frame = PlayDirection > 0 ? from : to;
		else if (!loops && (PlayDirection > 0 ? frame >= to : frame <= from))
		{
			// Reaching the end stops; a start from the end begins again at the other end.
			bool restart = PlayDirection > 0 ? Frame >= to : Frame <= from;
			frame = restart == PlayDirection > 0 ? from : to;
			if (!restart) PlayDirection = 0;
		}
		Frame = frame;
		FrameElapsed?.Invoke(this, Frame);
		ModelEditor.Active?.QueueAnimationUpdate();
	}

	/// <summary>Moves the playhead to a frame.</summary>
	public void SetFrame(double frame)
	{
		Frame = Math.Max(0, frame) / GetReferenceFPS();
		FrameChanged?.Invoke(this, Frame);
		ModelEditor.Active?.QueueAnimationUpdate();
	}
}
