/*
 * Stand-in for the engine's model runtime: plays animations on a model in numbered tracks. Each
 * track plays one animation, looping or held on its last frame, and a queue of animations that
 * follow it. Apply poses the model from its setup pose, tracks in ascending order, so a higher
 * track overrides what it keys.
 */
namespace Nucleus.Models.Runtime;

public class AnimationHandler
{
	private sealed class Entry(Animation animation, bool loop, float delay)
	{
		public readonly Animation Animation = animation;
		public readonly bool Loop = loop;
		/// <summary>For a queued entry: seconds after the previous one started, or at its end when 0 or less.</summary>
		public readonly float Delay = delay;
		public float Time;
	}

	private sealed class Track
	{
		public Entry? Current;
		public readonly Queue<Entry> Queue = new();
	}

	private ModelInstance? model;
	private readonly SortedDictionary<int, Track> tracks = [];

	public void SetModel(ModelInstance? model)
	{
		this.model = model;
		ClearAllAnimation();
	}

	/// <summary>
	/// Replaces what the track plays and empties its queue; a positive delay holds the start that many
	/// seconds. An animation the model lacks leaves the track as it was.
	/// </summary>
	public void SetAnimation(int track, string name, bool loop, int delay = 0)
	{
		if (model?.Data.FindAnimation(name) is not Animation animation)
			return;
		Track t = GetTrack(track);
		t.Queue.Clear();
		t.Current = new(animation, loop, 0) { Time = -Math.Max(0, delay) };
	}

	/// <summary>Queues an animation after the track's last one, or starts it on an empty track.</summary>
	public void AddAnimation(int track, string name, bool loop, int delay)
	{
		if (model?.Data.FindAnimation(name) is not Animation animation)
			return;
		Track t = GetTrack(track);
		if (t.Current is null)
			t.Current = new(animation, loop, 0);
		else
			t.Queue.Enqueue(new(animation, loop, delay));
	}

	public void ClearAllAnimation() => tracks.Clear();

	public void AddDeltaTime(double delta)
	{
		foreach (Track track in tracks.Values)
		{
			if (track.Current is not Entry current)
				continue;
			current.Time += (float)delta;
			// Moves on through queued entries whose start has come, carrying the time left over.
			while (track.Queue.TryPeek(out Entry? next))
			{
				float start = next.Delay > 0 ? next.Delay : current.Animation.Duration;
				// A looping animation hands over at the end of the loop it is in.
				if (next.Delay <= 0 && current.Loop && current.Animation.Duration > 0)
					start = MathF.Max(1, MathF.Ceiling(current.Time / current.Animation.Duration)) * current.Animation.Duration;
				if (current.Time < start)
					break;
				track.Queue.Dequeue();
				next.Time = current.Time - start;
				track.Current = current = next;
			}
		}
	}

	public void Apply(ModelInstance model)
	{
		model.SetToSetupPose();
		foreach (Track track in tracks.Values)
		{
			if (track.Current is not Entry entry || entry.Time < 0)
				continue;
			float duration = entry.Animation.Duration;
			float time = entry.Loop && duration > 0 ? entry.Time % duration : MathF.Min(entry.Time, duration);
			entry.Animation.Apply(model, time);
		}
		model.UpdateWorldTransform();
	}

	private Track GetTrack(int index)
	{
		if (!tracks.TryGetValue(index, out Track? track))
			tracks[index] = track = new();
		return track;
	}
}
