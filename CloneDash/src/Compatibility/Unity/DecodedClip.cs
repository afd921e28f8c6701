/*
 * A Unity animation clip decoded into curves that can be evaluated: each curve has its keys as
 * (time, value, inSlope, outSlope) and the binding it drives (the class, the property and the
 * object path, hashed as Unity does; a transform's position, rotation, scale and euler angles are
 * attributes 1 to 4, one curve per component in a row). SceneAnimator plays a controller's clips
 * on the objects below an Animator.
 */
using AssetStudio;
using Quaternion = System.Numerics.Quaternion;

namespace CloneDash.Compatibility.Unity;

public readonly record struct DecodedBinding(ClassIDType typeID, uint attribute, uint path, byte isPPtrCurve);

public sealed record DecodedCurve(DecodedBinding Binding, List<(float, float, float, float)> Keys);

public sealed class DecodedClip
{
	private static readonly string[] transformAttributes = ["m_LocalPosition", "m_LocalRotation", "m_LocalScale", "localEulerAnglesRaw"];

	public DecodedCurve[] Curves = [];
	public float StartTime, StopTime;
	public bool Loop;

	public static DecodedClip Decode(AnimationClip clip)
	{
		List<DecodedCurve> curves = [];
		foreach (FloatCurve curve in clip.m_FloatCurves)
		{
			int dot = curve.attribute.LastIndexOf('.');
			int transform = curve.classID == ClassIDType.Transform && dot > 0 ? Array.IndexOf(transformAttributes, curve.attribute[..dot]) + 1 : 0;
			uint attribute = transform > 0 ? (uint)transform : UnityCRC32.Hash(curve.attribute);
			curves.Add(new(new(curve.classID, attribute, UnityCRC32.Hash(curve.path), 0),
				[.. curve.curve.m_Curve.Select(k => (k.time, k.value, k.inSlope, k.outSlope))]));
		}
		// Components of one vector property follow each other in x, y, z, w order.
		curves = [.. curves.Select((c, i) => (c, i)).OrderBy(p => curves.FindIndex(o => o.Binding == p.c.Binding))
			.ThenBy(p => clip.m_FloatCurves[p.i].attribute[^1] switch { 'x' => 0, 'y' => 1, 'z' => 2, 'w' => 3, _ => 4 }).Select(p => p.c)];
		IEnumerable<float> times = curves.SelectMany(c => c.Keys.Select(k => k.Item1));
		return new DecodedClip
		{
			Curves = [.. curves],
			StartTime = times.DefaultIfEmpty().Min(),
			StopTime = times.DefaultIfEmpty().Max(),
			Loop = clip.m_Loop,
		};
	}

	/// <summary>A Hermite curve's value; before the first and after the last key it holds them, and an infinite slope steps.</summary>
	public static float Eval(List<(float Time, float Value, float InSlope, float OutSlope)> keys, float t)
	{
		if (keys.Count == 0)
			return 0;
		if (t <= keys[0].Time)
			return keys[0].Value;
		for (int i = 1; i < keys.Count; i++)
		{
			var (a, b) = (keys[i - 1], keys[i]);
			if (t > b.Time)
				continue;
			float dt = b.Time - a.Time;
			if (dt <= 0 || float.IsInfinity(a.OutSlope) || float.IsInfinity(b.InSlope))
				return a.Value;
			float s = (t - a.Time) / dt, s2 = s * s, s3 = s2 * s;
			return (2 * s3 - 3 * s2 + 1) * a.Value + (s3 - 2 * s2 + s) * dt * a.OutSlope + (-2 * s3 + 3 * s2) * b.Value + (s3 - s2) * dt * b.InSlope;
		}
		return keys[^1].Value;
	}

	/// <summary>The value of the last key at or before t (the first key's before it).</summary>
	public static float EvalStepped(List<(float Time, float Value, float InSlope, float OutSlope)> keys, float t)
	{
		float value = keys.Count > 0 ? keys[0].Value : 0;
		foreach (var key in keys)
			if (key.Time <= t)
				value = key.Value;
		return value;
	}
}

public class SceneAnimator : SceneComponent
{
	private static readonly uint HashActive = UnityCRC32.Hash("m_IsActive");
	private static readonly uint[] HashColor = [UnityCRC32.Hash("m_Color.r"), UnityCRC32.Hash("m_Color.g"), UnityCRC32.Hash("m_Color.b"), UnityCRC32.Hash("m_Color.a")];

	private Dictionary<string, DecodedClip>? states;
	private string? defaultState;
	private Dictionary<uint, SceneObject>? paths;

	public AssetStudio.Animator? UnityAnimator { get; init; }
	public string? CurrentState { get; private set; }
	public float Time { get; private set; }

	private Dictionary<string, DecodedClip> States
	{
		get
		{
			if (states != null)
				return states;
			states = [];
			if (UnityAnimator == null || !UnityAnimator.m_Controller.TryGet(out AnimatorController controller))
				return states;
			foreach (StateMachineConstant machine in controller.m_ControllerConstant.m_StateMachineArray)
				for (int i = 0; i < machine.m_StateConstantArray.Length; i++)
				{
					StateConstant state = machine.m_StateConstantArray[i];
					if (!controller.m_TOS.TryGetValue(state.m_NameID, out string? name) || state.m_BlendTreeConstantArray.Length == 0
						|| state.m_BlendTreeConstantArray[0].m_NodeArray.Length == 0)
						continue;
					int clip = (int)state.m_BlendTreeConstantArray[0].m_NodeArray[0].m_ClipID;
					if (clip >= 0 && clip < controller.m_AnimationClips.Count && controller.m_AnimationClips[clip].TryGet(out AnimationClip source))
					{
						states[name] = DecodedClip.Decode(source);
						if (i == machine.m_DefaultState)
							defaultState ??= name;
					}
				}
			return states;
		}
	}

	/// <summary>Starts a state from its beginning; playing the current state again restarts it only when asked.</summary>
	public void Play(string state, bool restart = false)
	{
		if (state == CurrentState && !restart)
			return;
		CurrentState = state;
		Time = 0;
	}

	/// <summary>Goes back to the default state from its beginning.</summary>
	public void Rebind() => (CurrentState, Time) = (null, 0);

	public float GetStateLength(string state) => States.TryGetValue(state, out DecodedClip? clip) ? clip.StopTime : 0;

	/// <summary>Advances the current state (the default one at first) and applies its curves to the objects.</summary>
	public void Evaluate(float dt)
	{
		if (CurrentState == null && States.Count > 0)
			CurrentState = defaultState;
		if (CurrentState == null || !States.TryGetValue(CurrentState, out DecodedClip? clip))
			return;
		Time += dt;
		float t = clip.Loop && clip.StopTime > 0 ? Time % clip.StopTime : Math.Min(Time, clip.StopTime);
		paths ??= MapPaths(Object, "", []);
		for (int i = 0; i < clip.Curves.Length; i++)
		{
			DecodedCurve curve = clip.Curves[i];
			if (!paths.TryGetValue(curve.Binding.path, out SceneObject? target))
				continue;
			int component = 0;
			for (int j = i - 1; j >= 0 && clip.Curves[j].Binding == curve.Binding; j--)
				component++;
			Apply(target, curve.Binding, component, curve.Keys, t);
		}
	}

	private static void Apply(SceneObject target, DecodedBinding binding, int component, List<(float, float, float, float)> keys, float t)
	{
		SceneTransform transform = target.Transform;
		if (binding.typeID == ClassIDType.Transform)
		{
			float value = DecodedClip.Eval(keys, t);
			switch (binding.attribute, component)
			{
				case (1, 0): transform.LocalX = value; break;
				case (1, 1): transform.LocalY = value; break;
				case (1, 2): transform.LocalZ = value; break;
				case (3, 0): transform.LocalScaleX = value; break;
				case (3, 1): transform.LocalScaleY = value; break;
				case (3, 2): transform.LocalScaleZ = value; break;
				case (2, _):
					Quaternion q = transform.LocalRotation;
					transform.LocalRotation = component switch { 0 => q with { X = value }, 1 => q with { Y = value }, 2 => q with { Z = value }, _ => q with { W = value } };
					break;
				case (4, 2): transform.LocalRotation = Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, value * MathF.PI / 180); break;
			}
		}
		else if (binding.attribute == HashActive)
			target.Active = DecodedClip.EvalStepped(keys, t) > 0.5f;
		else if (Array.IndexOf(HashColor, binding.attribute) is int channel and >= 0)
			target.Color = channel switch
			{
				0 => target.Color with { X = DecodedClip.Eval(keys, t) },
				1 => target.Color with { Y = DecodedClip.Eval(keys, t) },
				2 => target.Color with { Z = DecodedClip.Eval(keys, t) },
				_ => target.Color with { W = DecodedClip.Eval(keys, t) },
			};
	}

	private static Dictionary<uint, SceneObject> MapPaths(SceneObject obj, string path, Dictionary<uint, SceneObject> paths)
	{
		paths[UnityCRC32.Hash(path)] = obj;
		foreach (SceneTransform child in obj.Transform.Children)
			MapPaths(child.Object, path.Length == 0 ? child.Object.Name : path + "/" + child.Object.Name, paths);
		return paths;
	}
}
