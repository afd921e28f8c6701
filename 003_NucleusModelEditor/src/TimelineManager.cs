/*
 * The animation playhead: the current frame, in frames of the reference rate.
 */
namespace Nucleus.ModelEditor;

public class TimelineManager
{
	public double GetReferenceFPS() => 30;

	/// <summary>The playhead in frames.</summary>
	public double Frame { get; private set; }

	public event Action<TimelineManager, double>? FrameChanged;

	/// <summary>The playhead in seconds.</summary>
	public double GetPlayhead() => Frame / GetReferenceFPS();

	public void SetFrame(double frame)
	{
		Frame = Math.Max(0, frame);
		FrameChanged?.Invoke(this, Frame);
		ModelEditor.Active?.QueueAnimationUpdate();
	}
}
