/*
 * The objects of a simulated Unity scene: an object with its transform and components, the
 * transform (local position, rotation and scale under a parent), the component and renderer bases
 * and the animator that plays an Animator's clips on the objects below it.
 */
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace CloneDash.Compatibility.Unity;

/// <summary>A scene object's tint, which its renderers multiply their colour by.</summary>
public class UnitySimObject
{
	public Vector4 Color = Vector4.One;

	public Vector4 GetColor() => Color;
}

public class SceneObject : UnitySimObject
{
	public string Name = "";
	public bool Active = true;
	public UnitySimScene Scene = null!;
	public readonly SceneTransform Transform;
	public readonly List<SceneComponent> Components = [];

	public SceneObject() => Transform = new SceneTransform(this);

	public T AddComponent<T>(T component) where T : SceneComponent
	{
		component.Object = this;
		Components.Add(component);
		return component;
	}

	public T? GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

	public IEnumerable<T> GetComponents<T>() => Components.OfType<T>();

	/// <summary>Wakes the object's components.</summary>
	public void Awake()
	{
		foreach (SceneComponent component in Components.ToArray())
			component.Awake();
	}

	/// <summary>
	/// Copies an object with its components and children under a parent (or the original's
	/// parent), registers the copies with the scene and wakes their components.
	/// </summary>
	public static SceneObject Instantiate(SceneObject original, SceneTransform? parent = null)
	{
		SceneObject copy = Copy(original, parent ?? original.Transform.Parent);
		Wake(copy);
		return copy;
	}

	private static SceneObject Copy(SceneObject original, SceneTransform? parent)
	{
		SceneObject copy = new() { Name = original.Name, Active = original.Active, Scene = original.Scene, Color = original.Color };
		copy.Transform.CopyLocal(original.Transform);
		copy.Transform.SetParent(parent);
		foreach (SceneComponent component in original.Components)
			copy.AddComponent(component.Clone());
		original.Scene.RegisterObject(copy);
		foreach (SceneTransform child in original.Transform.Children.ToArray())
			Copy(child.Object, copy.Transform);
		return copy;
	}

	private static void Wake(SceneObject obj)
	{
		obj.Awake();
		foreach (SceneTransform child in obj.Transform.Children.ToArray())
			Wake(child.Object);
	}

	public static void Destroy(SceneObject obj) => obj.Scene.DestroyObject(obj);
}

public class SceneTransform(SceneObject obj)
{
	public SceneObject Object { get; } = obj;
	public SceneTransform? Parent { get; private set; }
	public List<SceneTransform> Children { get; } = [];

	public float LocalX, LocalY, LocalZ;
	public Quaternion LocalRotation = Quaternion.Identity;
	public float LocalScaleX = 1, LocalScaleY = 1, LocalScaleZ = 1;

	/// <summary>The local rotation's components, one at a time.</summary>
	public float LocalRotationX { get => LocalRotation.X; set => LocalRotation.X = value; }
	public float LocalRotationY { get => LocalRotation.Y; set => LocalRotation.Y = value; }
	public float LocalRotationZ { get => LocalRotation.Z; set => LocalRotation.Z = value; }
	public float LocalRotationW { get => LocalRotation.W; set => LocalRotation.W = value; }

	public void ReadFrom(AssetStudio.Transform transform)
	{
		(LocalX, LocalY, LocalZ) = (transform.m_LocalPosition.X, transform.m_LocalPosition.Y, transform.m_LocalPosition.Z);
		AssetStudio.Quaternion r = transform.m_LocalRotation;
		LocalRotation = new Quaternion(r.X, r.Y, r.Z, r.W);
		(LocalScaleX, LocalScaleY, LocalScaleZ) = (transform.m_LocalScale.X, transform.m_LocalScale.Y, transform.m_LocalScale.Z);
	}

	internal void CopyLocal(SceneTransform other)
	{
		(LocalX, LocalY, LocalZ, LocalRotation) = (other.LocalX, other.LocalY, other.LocalZ, other.LocalRotation);
		(LocalScaleX, LocalScaleY, LocalScaleZ) = (other.LocalScaleX, other.LocalScaleY, other.LocalScaleZ);
	}

	/// <summary>Moves the transform under another parent (or none), keeping its local values.</summary>
	public void SetParent(SceneTransform? parent)
	{
		Parent?.Children.Remove(this);
		Parent = parent;
		parent?.Children.Add(this);
	}

	public Matrix4x4 GetLocalMatrix() =>
		Matrix4x4.CreateScale(LocalScaleX, LocalScaleY, LocalScaleZ) * Matrix4x4.CreateFromQuaternion(LocalRotation) * Matrix4x4.CreateTranslation(LocalX, LocalY, LocalZ);

	public Matrix4x4 GetWorldMatrix() => Parent == null ? GetLocalMatrix() : GetLocalMatrix() * Parent.GetWorldMatrix();

	public void GetWorldPosition(out float x, out float y, out float z)
	{
		Matrix4x4 world = GetWorldMatrix();
		(x, y, z) = (world.M41, world.M42, world.M43);
	}

	/// <summary>Places the transform at a world position by setting its local position under its parent.</summary>
	public void SetWorldPosition(float x, float y, float z)
	{
		Vector3 local = new(x, y, z);
		if (Parent != null && Matrix4x4.Invert(Parent.GetWorldMatrix(), out Matrix4x4 inverse))
			local = Vector3.Transform(local, inverse);
		(LocalX, LocalY, LocalZ) = (local.X, local.Y, local.Z);
	}

	/// <summary>The product of the local scales up the parent chain.</summary>
	public void GetWorldScale(out float x, out float y)
	{
		(x, y) = (LocalScaleX, LocalScaleY);
		for (SceneTransform? p = Parent; p != null; p = p.Parent)
			(x, y) = (x * p.LocalScaleX, y * p.LocalScaleY);
	}

	/// <summary>The turn about Z in degrees, summed up the parent chain.</summary>
	public float GetWorldRotationZ()
	{
		float degrees = 0;
		for (SceneTransform? t = this; t != null; t = t.Parent)
		{
			Quaternion q = t.LocalRotation;
			degrees += MathF.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z)) * 180 / MathF.PI;
		}
		return degrees;
	}
}

public class SceneComponent
{
	public SceneObject Object { get; internal set; } = null!;
	public SceneTransform Transform => Object.Transform;

	public virtual void Awake() { }

	/// <summary>A copy for an instantiated object; by default a shallow copy.</summary>
	public virtual SceneComponent Clone() => (SceneComponent)MemberwiseClone();
}

public abstract class SceneRenderer : SceneComponent
{
	public int SortingOrder;
	public int SortingLayerID;

	public abstract void Render(UnitySimScene scene);
}
