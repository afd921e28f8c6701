/*
 * Stand-in for the engine: keyframed curves. A curve keeps its keys sorted by time and evaluates
 * them as constant, linear or bezier segments (bezier for float curves; other value types step).
 * KeyframeRef is the handle to one stored key that editors select and edit.
 */
namespace Nucleus.Models;

/// <summary>Constant/Step/Stepped, Linear/Interpolated and Bezier/Cubic are spellings of three kinds.</summary>
public enum KeyframeInterpolation
{
	Constant, Linear, Bezier,
	Step = Constant, Stepped = Constant, Interpolated = Linear, Cubic = Bezier,
}

public enum KeyframeHandleType { Auto, Aligned, Free, Unified, Mirror }

public record struct KeyframeHandle<T>
{
	public KeyframeHandleType HandleType;
	public double Time;
	public T Value;
}

public static class KeyframeSettings
{
	/// <summary>While set, every curve evaluates with this interpolation.</summary>
	public static KeyframeInterpolation? InterpolationOverride;
}

public interface IKeyframe
{
	double GetTime();
	object GetValue();
	T GetValue<T>();
	Type GetValueType();
	void SetValue(object value);
	void SetValue<T>(T value);
}

public interface IFCurve
{
	int Count { get; }
	IKeyframe KeyAt(int index);
	void SetKeyframeTime(IKeyframe key, double time);
	IKeyframe DuplicateKeyframe(IKeyframe key, double time);
	void RemoveKeyframe(IKeyframe key);
	object SaveKeyframes();
	void LoadKeyframes(object saved);
	bool MatchesKeyframes(object saved);
}

public class Keyframe<T>
{
	public double Time;
	public T Value = default!;
	public KeyframeInterpolation Interpolation = KeyframeInterpolation.Linear;
	public KeyframeHandle<T>? LeftHandle;
	public KeyframeHandle<T>? RightHandle;

	public Keyframe() { }
	public Keyframe(double time, T value) { Time = time; Value = value; }

	internal Keyframe<T> Copy() => (Keyframe<T>)MemberwiseClone();

	/// <summary>The value between <paramref name="a"/> and <paramref name="b"/> at <paramref name="time"/>, on the
	/// cubic through a's right handle and b's left handle (a third of the way along where missing).</summary>
	public static double EvaluateBezier(double time, in Keyframe<float> a, in Keyframe<float> b)
	{
		double dt = b.Time - a.Time;
		if (dt <= 0) return b.Value;
		double t1 = a.RightHandle?.Time ?? a.Time + dt / 3, v1 = a.RightHandle?.Value ?? a.Value + (b.Value - a.Value) / 3.0;
		double t2 = b.LeftHandle?.Time ?? b.Time - dt / 3, v2 = b.LeftHandle?.Value ?? b.Value - (b.Value - a.Value) / 3.0;
		t1 = Math.Clamp(t1, a.Time, b.Time);
		t2 = Math.Clamp(t2, a.Time, b.Time);
		static double Cubic(double p0, double p1, double p2, double p3, double s)
		{
			double u = 1 - s;
			return u * u * u * p0 + 3 * u * u * s * p1 + 3 * u * s * s * p2 + s * s * s * p3;
		}
		// The curve's time is monotonic in s once the handles are clamped, so bisect for s.
		double lo = 0, hi = 1, mid = 0;
		for (int i = 0; i < 40; i++)
		{
			mid = (lo + hi) / 2;
			if (Cubic(a.Time, t1, t2, b.Time, mid) < time) lo = mid; else hi = mid;
		}
		return Cubic(a.Value, v1, v2, b.Value, mid);
	}
}

/// <summary>A handle to one key stored in a curve; two handles to one key are equal.</summary>
public class KeyframeRef<T>(Keyframe<T> key) : IKeyframe
{
	public Keyframe<T> Key => key;
	public double Time { get => key.Time; set => key.Time = value; }
	public T Value { get => key.Value; set => key.Value = value; }
	public KeyframeInterpolation Interpolation { get => key.Interpolation; set => key.Interpolation = value; }
	public KeyframeHandle<T>? LeftHandle { get => key.LeftHandle; set => key.LeftHandle = value; }
	public KeyframeHandle<T>? RightHandle { get => key.RightHandle; set => key.RightHandle = value; }

	public double GetTime() => key.Time;
	public object GetValue() => key.Value!;
	public TV GetValue<TV>() => (TV)(object)key.Value!;
	public Type GetValueType() => typeof(T);
	public void SetValue(object value) => key.Value = (T)value;
	public void SetValue<TV>(TV value) => key.Value = (T)(object)value!;

	public override bool Equals(object? obj) => obj is KeyframeRef<T> other && other.Key == key;
	public override int GetHashCode() => key.GetHashCode();
}

public class FCurve<T> : IFCurve
{
	public List<Keyframe<T>> Keyframes { get; set; } = [];

	public int Count => Keyframes.Count;
	public Keyframe<T>? Last => Keyframes.Count > 0 ? Keyframes[^1] : null;

	public void AddKeyframe(Keyframe<T> key) => AddKeyframeRef(key);

	/// <summary>Inserts a key in time order, replacing the value of a key already at that time.</summary>
	public KeyframeRef<T> AddKeyframeRef(Keyframe<T> key)
	{
		int at = Keyframes.FindIndex(k => k.Time == key.Time);
		if (at >= 0)
		{
			Keyframes[at].Value = key.Value;
			return new(Keyframes[at]);
		}
		at = Keyframes.FindIndex(k => k.Time > key.Time);
		Keyframes.Insert(at < 0 ? Keyframes.Count : at, key);
		return new(key);
	}

	public IEnumerable<KeyframeRef<T>> GetKeyframes() => Keyframes.Select(k => new KeyframeRef<T>(k)).ToList();
	public IKeyframe KeyAt(int index) => RefAt(index);
	public KeyframeRef<T> RefAt(int index) => new(Keyframes[index]);
	public int IndexOf(KeyframeRef<T> key) => Keyframes.IndexOf(key.Key);

	public bool TryFindKeyframe(double time, out KeyframeRef<T>? key)
	{
		Keyframe<T>? found = Keyframes.Find(k => Math.Abs(k.Time - time) < 0.0001);
		key = found == null ? null : new(found);
		return found != null;
	}

	/// <summary>The index of the last key at or before <paramref name="time"/> (0 before the first).</summary>
	public int DetermineIndexAtTime(double time)
	{
		int index = 0;
		for (int i = 0; i < Keyframes.Count && Keyframes[i].Time <= time; i++)
			index = i;
		return index;
	}

	public T DetermineValueAtTime(double time) => DetermineValueAtTime(time, DetermineIndexAtTime(time));
	public T DetermineValueAtTime(double time, KeyframeInterpolation interpolation) => Evaluate(time, DetermineIndexAtTime(time), interpolation);
	public T DetermineValueAtTime(double time, int index) => Evaluate(time, index, null);

	private T Evaluate(double time, int index, KeyframeInterpolation? interpolation)
	{
		if (Keyframes.Count == 0) return default!;
		Keyframe<T> a = Keyframes[index];
		if (time <= a.Time || index + 1 >= Keyframes.Count) return a.Value;
		Keyframe<T> b = Keyframes[index + 1];
		KeyframeInterpolation kind = interpolation ?? KeyframeSettings.InterpolationOverride ?? a.Interpolation;
		if (kind == KeyframeInterpolation.Constant || a is not Keyframe<float> fa || b is not Keyframe<float> fb)
			return a.Value;
		double value = kind == KeyframeInterpolation.Bezier
			? Keyframe<float>.EvaluateBezier(time, fa, fb)
			: fa.Value + (fb.Value - fa.Value) * (time - fa.Time) / (fb.Time - fa.Time);
		return (T)(object)(float)value;
	}

	/// <summary>Sorts the keys by time again after their times were edited.</summary>
	public void Recompute()
	{
		List<Keyframe<T>> sorted = [.. Keyframes.OrderBy(k => k.Time)];
		Keyframes.Clear();
		Keyframes.AddRange(sorted);
	}

	/// <summary>Places the Auto handles of key <paramref name="index"/> along the line through its neighbours.</summary>
	public void UpdateAutoHandles(int index)
	{
		if (this is not FCurve<float> curve || index < 0 || index >= Count) return;
		Keyframe<float> key = curve.Keyframes[index];
		Keyframe<float> prev = curve.Keyframes[Math.Max(0, index - 1)], next = curve.Keyframes[Math.Min(Count - 1, index + 1)];
		double span = next.Time - prev.Time;
		double slope = span > 0 ? (next.Value - prev.Value) / span : 0;
		if (key.LeftHandle is { HandleType: KeyframeHandleType.Auto } || key.LeftHandle == null)
		{
			double dt = (key.Time - prev.Time) / 3;
			key.LeftHandle = new() { HandleType = KeyframeHandleType.Auto, Time = key.Time - dt, Value = (float)(key.Value - slope * dt) };
		}
		if (key.RightHandle is { HandleType: KeyframeHandleType.Auto } || key.RightHandle == null)
		{
			double dt = (next.Time - key.Time) / 3;
			key.RightHandle = new() { HandleType = KeyframeHandleType.Auto, Time = key.Time + dt, Value = (float)(key.Value + slope * dt) };
		}
	}

	private Keyframe<T> Own(IKeyframe key) => ((KeyframeRef<T>)key).Key;

	public void SetKeyframeTime(IKeyframe key, double time)
	{
		Keyframe<T> own = Own(key);
		double shift = time - own.Time;
		own.Time = time;
		if (own.LeftHandle is { } left) own.LeftHandle = left with { Time = left.Time + shift };
		if (own.RightHandle is { } right) own.RightHandle = right with { Time = right.Time + shift };
		Recompute();
	}

	/// <summary>Adds a copy of a key at a time, beside any key already there (the editor settles overlaps).</summary>
	public IKeyframe DuplicateKeyframe(IKeyframe key, double time)
	{
		Keyframe<T> copy = Own(key).Copy();
		copy.Time = time;
		int at = Keyframes.FindIndex(k => k.Time > time);
		Keyframes.Insert(at < 0 ? Keyframes.Count : at, copy);
		return new KeyframeRef<T>(copy);
	}

	public void RemoveKeyframe(IKeyframe key) => Keyframes.Remove(Own(key));

	/// <summary>The keys and a copy of each, so a load puts the same key objects back as they were.</summary>
	public object SaveKeyframes() => Keyframes.Select(k => (k, k.Copy())).ToArray();

	public void LoadKeyframes(object saved)
	{
		Keyframes.Clear();
		foreach (var (key, copy) in ((Keyframe<T>, Keyframe<T>)[])saved)
		{
			key.Time = copy.Time; key.Value = copy.Value; key.Interpolation = copy.Interpolation;
			key.LeftHandle = copy.LeftHandle; key.RightHandle = copy.RightHandle;
			Keyframes.Add(key);
		}
	}

	public bool MatchesKeyframes(object saved)
	{
		var keys = ((Keyframe<T>, Keyframe<T>)[])saved;
		if (keys.Length != Keyframes.Count) return false;
		for (int i = 0; i < keys.Length; i++)
		{
			var (key, copy) = keys[i];
			if (Keyframes[i] != key || key.Time != copy.Time || !EqualityComparer<T>.Default.Equals(key.Value, copy.Value)
				|| key.Interpolation != copy.Interpolation || key.LeftHandle != copy.LeftHandle || key.RightHandle != copy.RightHandle)
				return false;
		}
		return true;
	}
}
