/*
 * Turns Unity particle prefabs read through AssetStudio into Nucleus particle system definitions.
 * CreateDefinition reads one ParticleSystem's serialized fields into an OrderedDictionary and maps
 * each module to initializers, emitters, operators, forces and renderers. AddChildren walks the
 * Transform hierarchy and nests a child definition for each active descendant that has a
 * ParticleSystem, carrying the accumulated transform through objects without one. Textures go
 * through the caller's callback. When an asset reference points into an external file that is not
 * loaded, TryResolve asks the optional callback to load it by name and then retries.
 * PreloadMaterials walks the same hierarchy ahead of time so those loads happen before conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Numerics;
using Nucleus.Common.Graphics;
using Nucleus.Particles;
using AssetStudio;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Texture = AssetStudio.Texture;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace CloneDash.Compatibility.Unity;

public static class UnityParticleConverter
{
	/// <summary>
	/// Names passed to ToType in CreateDefinition. Each top-level key read from that dictionary in
	/// CreateDefinition and AddChildren is listed here.
	/// </summary>
	private static readonly HashSet<string> SystemFields = new HashSet<string>
	{
		"lengthInSec",
		"looping",
		"simulationSpeed",
		"moveWithTransform",
		"startDelay",
		"InitialModule",
		"ShapeModule",
		"EmissionModule",
		"ClampVelocityModule",
		"ForceModule",
		"VelocityModule",
		"RotationModule",
		"SizeModule",
		"ColorModule",
		"UVModule"
	};

	/// <summary>
	/// Applied along Y in MovementOperator and multiplied by the InitialModule gravityModifier
	/// range.
	/// </summary>
	private const float UNITY_GRAVITY = -9.81f;

	/// <summary>
	/// Creates the complete Nucleus emitter tree represented by a Unity particle prefab.
	/// </summary>
	public static ParticleSystemDefinition Convert(GameObject root, Func<Texture2D, ITexture> loadTexture, Func<string, bool>? loadMissingFile = null)
	{
		// Adapts a texture loader into the setter form by assigning the loaded texture to the
		// material.
		return Convert(
			root,
			(material, texture) => material.Texture = loadTexture(texture),
			loadMissingFile);
	}

	/// <summary>
	/// Creates the complete Nucleus emitter tree represented by a Unity particle prefab.
	/// </summary>
	public static ParticleSystemDefinition Convert(GameObject root, Action<ParticleMaterial, Texture2D> setTexture, Func<string, bool>? loadMissingFile = null)
	{
		ParticleSystemDefinition definition = CreateDefinition(root, setTexture, loadMissingFile);
		// Without a Transform no descendants are visited, so the result holds only the root
		// emitter.
		Transform transform = root.GetFirstComponent<Transform>();
		if (transform != null)
		{
			AddChildren(definition, transform, Matrix4x4.Identity, setTexture, loadMissingFile);
		}
		return definition;
	}

	/// <summary>
	/// Creates the emitter described by a ParticleSystem GameObject, excluding descendant particle systems.
	/// </summary>
	public static ParticleSystemDefinition ConvertSystem(GameObject gameObject, Func<Texture2D, ITexture> loadTexture, Func<string, bool>? loadMissingFile = null)
	{
		return CreateDefinition(gameObject,
			(material, texture) => material.Texture = loadTexture(texture),
			loadMissingFile);
	}

	/// <summary>
	/// Visits every descendant, active or not and with or without a ParticleSystem. For each one it
	/// resolves the first material of an enabled renderer, that material's shader and its _MainTex
	/// texture, so any external files they need are loaded before conversion.
	/// </summary>
	public static void PreloadMaterials(GameObject root, Func<string, bool> loadMissingFile)
	{
		ParticleSystemRenderer renderer = root.GetFirstComponent<ParticleSystemRenderer>();
		if (renderer != null && renderer.m_Enabled && renderer.m_Materials.Count > 0 &&
			TryResolve(renderer, renderer.m_Materials[0], loadMissingFile, out Material? material))
		{
			TryResolve(material, material.m_Shader, loadMissingFile, out _);
			foreach (var (name, texEnv) in material.m_SavedProperties.m_TexEnvs)
			{
				if (name == "_MainTex" && TryResolve(material, texEnv.m_Texture, loadMissingFile, out Texture? texture) && texture is Texture2D texture2D)
				{
					// The result is discarded; the call is made only so the texture's image data
					// is read now.
					_ = texture2D.image_data?.GetData();
				}
			}
		}

		Transform? transform = root.GetFirstComponent<Transform>();
		if (transform == null)
		{
			return;
		}
		foreach (Transform child in transform.GetChildren())
		{
			GameObject? childGameObject = child.GetGameObject();
			if (childGameObject != null)
			{
				PreloadMaterials(childGameObject, loadMissingFile);
			}
		}
	}

	public static Matrix4x4 GetLocalTransform(Transform transform)
	{
		AssetStudio.Vector3 position = transform.m_LocalPosition;
		AssetStudio.Quaternion rotation = transform.m_LocalRotation;
		AssetStudio.Vector3 scale = transform.m_LocalScale;
		// System.Numerics uses row vectors, so this product applies scale, then rotation, then
		// translation to a point.
		return Matrix4x4.CreateScale(scale.X, scale.Y, scale.Z) *
			Matrix4x4.CreateFromQuaternion(new System.Numerics.Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W)) *
			Matrix4x4.CreateTranslation(position.X, position.Y, position.Z);
	}

	/// <summary>
	/// Adds the converted particle systems found under transform to parent. offset is the transform
	/// from the current object into parent's space, built up across objects that have no
	/// ParticleSystem.
	/// </summary>
	private static void AddChildren(ParticleSystemDefinition parent, Transform transform, in Matrix4x4 offset, Action<ParticleMaterial, Texture2D> setTexture, Func<string, bool>? loadMissingFile)
	{
		foreach (Transform child in transform.GetChildren())
		{
			GameObject? gameObject = child.GetGameObject();
			// Inactive objects are skipped together with their whole subtree.
			if (gameObject == null || !gameObject.m_IsActive) continue;

			// Local first, then the accumulated offset. A child at local (1,0,0) under a plain
			// object at (0,2,0) ends up at (1,2,0) relative to parent.
			Matrix4x4 childOffset = GetLocalTransform(child) * offset;
			// An object without a ParticleSystem adds no emitter, but its children are still
			// searched and attached to the same parent with the combined offset.
			if (gameObject.GetFirstComponent<ParticleSystem>() == null)
			{
				AddChildren(parent, child, childOffset, setTexture, loadMissingFile);
				continue;
			}

			// data is non-null here because the ParticleSystem check above ensures
			// CreateDefinition read its fields.
			ParticleSystemDefinition definition = CreateDefinition(gameObject, setTexture, loadMissingFile, out OrderedDictionary? data);
			// Grandchildren are positioned relative to the new definition, so the offset restarts
			// at identity.
			AddChildren(definition, child, Matrix4x4.Identity, setTexture, loadMissingFile);
			// The startDelay range is evaluated once here and stored as the child's delay together
			// with its offset.
			parent.Children.Add(new ParticleChild(definition,
				ReadRange(Dict(data!, "startDelay")).Evaluate(0, 0.5f), childOffset));
		}
	}

	private static ParticleSystemDefinition CreateDefinition(GameObject gameObject, Action<ParticleMaterial, Texture2D> setTexture, Func<string, bool>? loadMissingFile)
	{
		return CreateDefinition(gameObject, setTexture, loadMissingFile, out _);
	}

	/// <summary>
	/// Builds one emitter from the object's ParticleSystem without visiting children. With no
	/// ParticleSystem it returns an empty, named definition and data is null. Otherwise data
	/// receives the raw field dictionary for the caller.
	/// </summary>
	private static ParticleSystemDefinition CreateDefinition(GameObject gameObject, Action<ParticleMaterial, Texture2D> setTexture, Func<string, bool>? loadMissingFile, out OrderedDictionary? data)
	{
		ParticleSystemDefinition definition = new ParticleSystemDefinition(gameObject.m_Name ?? "");
		ParticleSystem particleSystem = gameObject.GetFirstComponent<ParticleSystem>();
		data = null;
		if (particleSystem == null)
		{
			return definition;
		}
		// Missing fields fall back to the defaults given to Float, Int and Bool, such as a
		// 5-second duration and a time scale of 1.
		data = particleSystem.ToType(SystemFields);
		definition.Duration = Float(data, "lengthInSec", 5);
		definition.Looping = Bool(data, "looping");
		definition.TimeScale = Float(data, "simulationSpeed", 1);
		// The simulation space: 0 is local, where particles follow the emitter; in world (or a
		// custom) space they do not, so they are locked to where they spawned.
		if (Int(data, "moveWithTransform") != 0)
			definition.Operators.Add(new ControlPointLockOperator());

		OrderedDictionary? initial = Dict(data, "InitialModule");
		if (initial != null)
		{
			// Defaults to 1000 and is never below 1, so a stored 0 becomes 1.
			definition.MaxParticles = Math.Max(Int(initial, "maxNumParticles", 1000), 1);
			definition.Initializers.Add(new LifetimeInitializer { Lifetime = ReadRange(Dict(initial, "startLifetime")) });
			definition.Initializers.Add(new ColorInitializer { Color = ReadColorRange(Dict(initial, "startColor")) });
			// Start size is halved into a radius, so a size of 2 gives a radius of 1.
			definition.Initializers.Add(new RadiusInitializer { Radius = ReadRange(Dict(initial, "startSize")).Scaled(0.5f) });
			definition.Initializers.Add(new RotationInitializer { Rotation = ReadRange(Dict(initial, "startRotation")).Scaled(-1) });
		}
		// A shape initializer is always added. It uses the default shape when the module is
		// missing or disabled, and start speed is still taken from InitialModule.
		ShapeInitializer shape = CreateShape(Enabled(data, "ShapeModule"));
		if (initial != null)
			shape.Speed = ReadRange(Dict(initial, "startSpeed"));
		definition.Initializers.Add(shape);

		OrderedDictionary? emission = Enabled(data, "EmissionModule");
		if (emission != null)
			AddEmitters(definition, emission);

		// Operators are appended in this sequence: decay, optional velocity limit, movement, then
		// the optional lifetime operators below.
		definition.Operators.Add(new DecayOperator());
		OrderedDictionary? clamp = Enabled(data, "ClampVelocityModule");
		if (clamp != null)
			definition.Operators.Add(new LimitVelocityOperator
			{
				Speed = ReadRange(Dict(clamp, "magnitude")),
				SeparateAxes = Bool(clamp, "separateAxis"),
				X = ReadRange(Dict(clamp, "x")),
				Y = ReadRange(Dict(clamp, "y")),
				Z = ReadRange(Dict(clamp, "z")),
				Dampen = Float(clamp, "dampen", 1),
				Drag = ReadRange(Dict(clamp, "drag")),
				DragBySize = Bool(clamp, "multiplyDragByParticleSize"),
				DragBySpeed = Bool(clamp, "multiplyDragByParticleVelocity")
			});
		// Without an InitialModule the gravity scale is constant 0, so gravity has no effect.
		definition.Operators.Add(new MovementOperator
		{
			Gravity = new Vector3(0, UNITY_GRAVITY, 0),
			GravityScale = initial != null ? ReadRange(Dict(initial, "gravityModifier")) : ParticleRange.Constant(0)
		});
		OrderedDictionary? force = Enabled(data, "ForceModule");
		if (force != null)
			definition.Forces.Add(new LifetimeForce
			{
				X = ReadRange(Dict(force, "x")),
				Y = ReadRange(Dict(force, "y")),
				Z = ReadRange(Dict(force, "z")),
				WorldSpace = Bool(force, "inWorldSpace")
			});
		OrderedDictionary? velocity = Enabled(data, "VelocityModule");
		if (velocity != null)
			definition.Operators.Add(new VelocityOverLifetimeOperator
			{
				X = ReadRange(Dict(velocity, "x")),
				Y = ReadRange(Dict(velocity, "y")),
				Z = ReadRange(Dict(velocity, "z")),
				WorldSpace = Bool(velocity, "inWorldSpace")
			});
		OrderedDictionary? rotation = Enabled(data, "RotationModule");
		if (rotation != null)
			definition.Operators.Add(new SpinOverLifetimeOperator
			{
				Speed = ReadRange(Dict(rotation, "curve")).Scaled(-1)
			});
		OrderedDictionary? size = Enabled(data, "SizeModule");
		if (size != null)
			definition.Operators.Add(new RadiusOverLifetimeOperator { Scale = ReadRange(Dict(size, "curve")) });
		OrderedDictionary? color = Enabled(data, "ColorModule");
		if (color != null)
			definition.Operators.Add(new ColorOverLifetimeOperator { Color = ReadColorRange(Dict(color, "gradient")) });
		OrderedDictionary? uv = Enabled(data, "UVModule");
		int sheetColumns = 1, sheetRows = 1;
		// Only UV mode 0 is converted. In any other mode the sheet stays 1×1 and no sequence
		// operator is added.
		if (uv != null && Int(uv, "mode", 0) == 0)
		{
			sheetColumns = Math.Max(Int(uv, "tilesX", 1), 1);
			sheetRows = Math.Max(Int(uv, "tilesY", 1), 1);
			// With animationType 1, frames run along one row: a 4×2 sheet gives 4 frames, with the
			// row taken from rowIndex or picked at random when rowMode is 1 (the default).
			// Otherwise the frames span the whole sheet, 8 in that example.
			bool wholeSheet = Int(uv, "animationType") == 1;
			definition.Operators.Add(new SequenceOverLifetimeOperator
			{
				FrameOverLifetime = ReadRange(Dict(uv, "frameOverTime")),
				StartFrame = ReadRange(Dict(uv, "startFrame")),
				Cycles = Float(uv, "cycles", 1),
				FrameCount = wholeSheet ? sheetColumns : sheetColumns * sheetRows,
				Row = wholeSheet ? Int(uv, "rowIndex", 0) : 0,
				RowCount = wholeSheet ? sheetRows : 1,
				RandomRow = wholeSheet && Int(uv, "rowMode", 1) == 1
			});
		}

		ParticleSystemRenderer renderer = gameObject.GetFirstComponent<ParticleSystemRenderer>();
		if (renderer != null && renderer.m_Enabled)
		{
			// Render modes other than 0 and 1 produce no renderer, so that system is simulated but
			// not drawn.
			ParticleRenderer? nucleusRenderer = renderer.m_RenderMode switch
			{
				0 => new ParticleSpriteRenderer(),
				1 => new ParticleStretchedRenderer
				{
					LengthScale = renderer.m_LengthScale,
					VelocityScale = renderer.m_VelocityScale
				},
				_ => null
			};
			if (nucleusRenderer != null)
			{
				nucleusRenderer.SortOrder = renderer.m_SortingOrder;
				nucleusRenderer.Material = CreateMaterial(renderer, setTexture, loadMissingFile);
				// The sheet size is copied even when no sequence operator exists, in which case it
				// stays 1×1.
				nucleusRenderer.Material.SheetColumns = sheetColumns;
				nucleusRenderer.Material.SheetRows = sheetRows;
				definition.Renderers.Add(nucleusRenderer);
			}
		}
		return definition;
	}

	/// <summary>
	/// Adds a continuous emitter for a non-zero rateOverTime and one burst emitter per usable burst
	/// entry.
	/// </summary>
	private static void AddEmitters(ParticleSystemDefinition definition, OrderedDictionary emission)
	{
		ParticleRange rate = ReadRange(Dict(emission, "rateOverTime"));
		if (!rate.IsZero)
			definition.Emitters.Add(new ContinuousEmitter { Rate = rate });
		if (emission["m_Bursts"] is not IList bursts)
			return;
		// m_BurstCount may not exceed the stored list: a count of 3 with 2 entries gives 2.
		// Entries that are not dictionaries are skipped.
		int count = Math.Min(Int(emission, "m_BurstCount", bursts.Count), bursts.Count);
		for (int i = 0; i < count; i++)
		{
			if (bursts[i] is not OrderedDictionary burst)
				continue;
			// A countCurve range takes precedence. Without one, the count is a range between
			// minCount and maxCount.
			OrderedDictionary? countCurve = Dict(burst, "countCurve");
			definition.Emitters.Add(new BurstEmitter
			{
				Time = Float(burst, "time"),
				Count = countCurve != null ? ReadRange(countCurve) :
					ParticleRange.Between(Int(burst, "minCount"), Int(burst, "maxCount")),
				Cycles = Int(burst, "cycleCount", 1),
				Interval = Float(burst, "repeatInterval", 0.01f),
				Probability = Float(burst, "probability", 1)
			});
		}
	}

	/// <summary>
	/// Returns a default ParticleMaterial when the renderer has no material or the first one cannot
	/// be resolved. Only the first material is used.
	/// </summary>
	private static ParticleMaterial CreateMaterial(ParticleSystemRenderer renderer, Action<ParticleMaterial, Texture2D> setTexture, Func<string, bool>? loadMissingFile)
	{
		ParticleMaterial material = new ParticleMaterial();
		if (renderer.m_Materials.Count == 0 ||
			!TryResolve(renderer, renderer.m_Materials[0], loadMissingFile, out AssetStudio.Material? unityMaterial))
			return material;
		// The shader name comes from the parsed form, then the asset name, and is empty when the
		// shader cannot be resolved.
		string shader = TryResolve(unityMaterial, unityMaterial.m_Shader, loadMissingFile, out AssetStudio.Shader? shaderAsset) ?
			shaderAsset.m_ParsedForm?.m_Name ?? shaderAsset.m_Name ?? "" : "";
		UnityPropertySheet props = unityMaterial.m_SavedProperties;
		Vector4? tint = null, color = null;
		foreach (var (name, value) in props.m_Colors)
		{
			if (name == "_TintColor")
				tint = new Vector4(value.R, value.G, value.B, value.A);
			else if (name == "_Color")
				color = new Vector4(value.R, value.G, value.B, value.A);
		}
		float mode = 0.0f;
		foreach (var (name, value) in props.m_Floats)
		{
			if (name == "_Mode") mode = value;
		}

		// The order matters because the checks are case-insensitive and "Premultiply" also
		// contains "multiply". A shader matching none of these keeps the material's default blend
		// mode.
		if (shader.Contains("Premultiply", StringComparison.OrdinalIgnoreCase))
			material.BlendMode = ParticleBlendMode.Premultiply;
		else if (shader.Contains("Additive", StringComparison.OrdinalIgnoreCase))
			material.BlendMode = ParticleBlendMode.Additive;
		else if (shader.Contains("Multiply", StringComparison.OrdinalIgnoreCase))
			material.BlendMode = ParticleBlendMode.Multiply;
		else if (shader.Contains("Standard", StringComparison.OrdinalIgnoreCase))
			material.BlendMode = mode == 4 ? ParticleBlendMode.Additive : mode == 6 ? ParticleBlendMode.Multiply : ParticleBlendMode.Alpha;
		// Legacy particle tints are doubled, so a tint of 0.5 becomes 1.0. Standard shaders use
		// _Color as is.
		if (shader.StartsWith("Legacy Shaders/Particles", StringComparison.OrdinalIgnoreCase) && tint.HasValue)
			material.Color = tint.Value * 2;
		else if (shader.Contains("Standard", StringComparison.OrdinalIgnoreCase) && color.HasValue)
			material.Color = color.Value;

		foreach (var (name, texEnv) in props.m_TexEnvs)
		{
			if (name != "_MainTex" || !TryResolve(unityMaterial, texEnv.m_Texture, loadMissingFile, out Texture? texture) || texture is not Texture2D texture2D)
				continue;
			setTexture(material, texture2D);
			material.TextureScale = new Vector2(texEnv.m_Scale.X, texEnv.m_Scale.Y);
			// Flips the texture region vertically. A scale of 0.5 with offset 0 gives offset 0.5,
			// so the same half of the image is used when V runs the other way.
			material.TextureOffset = new Vector2(texEnv.m_Offset.X, 1 - texEnv.m_Scale.Y - texEnv.m_Offset.Y);
		}
		return material;
	}

	/// <summary>
	/// A null module yields a default ShapeInitializer. Unknown type numbers map to
	/// ParticleShape.None.
	/// </summary>
	private static ShapeInitializer CreateShape(OrderedDictionary? module)
	{
		ShapeInitializer shape = new ShapeInitializer();
		if (module == null) return shape;
		float thickness = Float(module, "radiusThickness", 1);
		int type = Int(module, "type");
		shape.Shape = type switch
		{
			0 or 1 => ParticleShape.Point,
			2 or 3 => ParticleShape.Sphere,
			4 or 7 or 8 or 9 => ParticleShape.Hemisphere,
			5 or 15 or 16 => ParticleShape.Cone,
			10 or 11 or 17 => ParticleShape.Box,
			12 => ParticleShape.Mesh,
			18 => ParticleShape.SphereShell,
			_ => ParticleShape.None
		};
		// The listed types force a thickness of 0. All other types use radiusThickness, which
		// defaults to 1.
		shape.RadiusThickness = type is 1 or 3 or 7 or 9 or 11 ? 0 : thickness;
		shape.EmitFromVolume = type is 8 or 9;
		var radius = module["radius"] as OrderedDictionary;
		// The radius may be stored either as a dictionary with a value entry or as a plain number,
		// and both forms are accepted.
		shape.Radius = radius != null ? Float(radius, "value", 1) : Float(module, "radius", 1);
		var arc = module["arc"] as OrderedDictionary;
		// Degrees are converted to radians, so the default arc of 360 becomes about 6.283 and the
		// default angle of 25 becomes about 0.436.
		shape.Arc = (arc != null ? Float(arc, "value", 360) : Float(module, "arc", 360)) * 3.1415927f / 180.0f;
		shape.Angle = Float(module, "angle", 25) * 3.1415927f / 180.0f;
		shape.Length = Float(module, "length", 5);
		shape.RandomDirection = Float(module, "randomDirectionAmount");
		shape.SphericalDirection = Float(module, "sphericalDirectionAmount");
		shape.RandomPosition = Float(module, "randomPositionAmount");
		Vector3 position = ReadVector(Dict(module, "m_Position"), Vector3.Zero);
		Vector3 rotation = ReadVector(Dict(module, "m_Rotation"), Vector3.Zero) * (MathF.PI / 180.0f);
		Vector3 scale = ReadVector(Dict(module, "m_Scale"), Vector3.One);
		// Rotation is taken in degrees around X, Y and Z and applied as yaw from Y, pitch from X
		// and roll from Z, after scale and before translation.
		shape.Transform = Matrix4x4.CreateScale(scale) *
			Matrix4x4.CreateFromQuaternion(System.Numerics.Quaternion.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z)) *
			Matrix4x4.CreateTranslation(position);
		return shape;
	}

	/// <summary>
	/// A missing entry gives constant opaque white. An unknown minMaxState falls back to Constant.
	/// </summary>
	private static ParticleColorRange ReadColorRange(OrderedDictionary? data)
	{
		if (data == null) return ParticleColorRange.Constant(Vector4.One);
		return new ParticleColorRange
		{
			Mode = Int(data, "minMaxState") switch
			{
				1 => ParticleColorRangeMode.RandomBetweenConstants,
				2 => ParticleColorRangeMode.Gradient,
				3 => ParticleColorRangeMode.RandomBetweenGradients,
				4 => ParticleColorRangeMode.LiveGradient,
				_ => ParticleColorRangeMode.Constant
			},
			MaxColor = ReadColor(Dict(data, "maxColor")),
			MinColor = ReadColor(Dict(data, "minColor")),
			MaxGradient = ReadGradient(Dict(data, "maxGradient")),
			MinGradient = ReadGradient(Dict(data, "minGradient"))
		};
	}

	/// <summary>
	/// Returns null when there are no keys. Each key must be an OrderedDictionary, or the cast
	/// throws.
	/// </summary>
	private static ParticleCurve? ReadCurve(OrderedDictionary? data)
	{
		IList? keys = data?["m_Curve"] as IList;
		if (keys == null || keys.Count == 0)
			return null;
		ParticleKeyframe[] frames = new ParticleKeyframe[keys.Count];
		for (int i = 0; i < frames.Length; i++)
		{
			var key = (OrderedDictionary)keys[i];
			frames[i] = new ParticleKeyframe(
				Float(key, "time"),
				Float(key, "value"),
				Float(key, "inSlope"),
				Float(key, "outSlope"));
		}
		return new ParticleCurve(frames);
	}

	/// <summary>
	/// Key counts default to 2 and are clamped to 0 through 8. All eight key slots are read, but
	/// only the first count entries are stored.
	/// </summary>
	private static ParticleGradient? ReadGradient(OrderedDictionary? data)
	{
		if (data == null) return null;
		int colorKeyCount = Math.Clamp(Int(data, "m_NumColorKeys", 2), 0, 8);
		int alphaKeyCount = Math.Clamp(Int(data, "m_NumAlphaKeys", 2), 0, 8);
		var colors = new ParticleColorKey[colorKeyCount];
		var alphas = new ParticleAlphaKey[alphaKeyCount];
		for (int i = 0; i < 8; i++)
		{
			var key = Dict(data, $"key{i}");
			Vector4 color = ReadColor(key);
			if (i < colorKeyCount)
				colors[i] = new ParticleColorKey(Float(data, $"ctime{i}") / 65535.0f, new Vector3(color.X, color.Y, color.Z));
			if (i < alphaKeyCount)
				alphas[i] = new ParticleAlphaKey(Float(data, $"atime{i}") / 65535.0f, color.W);
		}
		// The gradient flag is set only when m_Mode is 1.
		return new ParticleGradient(colors, alphas, Int(data, "m_Mode") == 1);
	}

	/// <summary>
	/// A missing entry gives constant 0. scalar becomes Max and minScalar becomes Min.
	/// </summary>
	private static ParticleRange ReadRange(OrderedDictionary? data)
	{
		if (data == null) return ParticleRange.Constant(0);
		return new ParticleRange
		{
			Mode = Int(data, "minMaxState") switch
			{
				1 => ParticleRangeMode.RandomBetweenConstants,
				2 => ParticleRangeMode.Curve,
				3 => ParticleRangeMode.CurveBetweenConstants,
				_ => ParticleRangeMode.Constant
			},
			Max = Float(data, "scalar"),
			Min = Float(data, "minScalar"),
			MaxCurve = ReadCurve(Dict(data, "maxCurve")),
			MinCurve = ReadCurve(Dict(data, "minCurve"))
		};
	}

	/// <summary>
	/// Tries the pointer first. If that fails, and a loader is given, the path ID is non-zero and
	/// the file ID is between 1 and the owner's external count, it passes the external file's bare
	/// name to the loader and retries only if the loader returns true. File ID n refers to external
	/// entry n - 1.
	/// </summary>
	private static bool TryResolve<T>(AssetStudio.Object owner, PPtr<T> pointer, Func<string, bool>? loadMissingFile, out T? result) where T : AssetStudio.Object
	{
		if (pointer.TryGet(out result))
			return true;
		if (loadMissingFile == null || pointer.m_PathID == 0 ||
			pointer.m_FileID <= 0 || pointer.m_FileID > owner.assetsFile.m_Externals.Count)
			return false;
		string fileName = Path.GetFileName(owner.assetsFile.m_Externals[pointer.m_FileID - 1].fileName);
		return loadMissingFile(fileName) && pointer.TryGet(out result);
	}

	/// <summary>
	/// A missing color defaults to opaque white, and each missing channel defaults to 1.
	/// </summary>
	private static Vector4 ReadColor(OrderedDictionary? data)
	{
		return data == null ? Vector4.One :
			new Vector4(Float(data, "r", 1), Float(data, "g", 1), Float(data, "b", 1), Float(data, "a", 1));
	}

	/// <summary>
	/// Each missing component takes the matching component of fallback.
	/// </summary>
	private static Vector3 ReadVector(OrderedDictionary? data, Vector3 fallback)
	{
		return data == null ? fallback :
			new Vector3(Float(data, "x", fallback.X), Float(data, "y", fallback.Y), Float(data, "z", fallback.Z));
	}

	/// <summary>
	/// A missing key reads as false.
	/// </summary>
	private static bool Bool(OrderedDictionary data, string key) => data.Contains(key) && System.Convert.ToBoolean(data[key]);

	/// <summary>
	/// Null both when the key is absent and when its value is not a dictionary.
	/// </summary>
	private static OrderedDictionary? Dict(OrderedDictionary data, string key) => data[key] as OrderedDictionary;

	/// <summary>
	/// Returns the module only when it exists and its enabled flag is true. Otherwise it returns
	/// null, the same as a missing module.
	/// </summary>
	private static OrderedDictionary? Enabled(OrderedDictionary data, string key)
	{
		OrderedDictionary? module = Dict(data, key);
		return module != null && Bool(module, "enabled") ? module : null;
	}

	/// <summary>
	/// A missing key returns fallback. A present value that cannot be converted makes
	/// System.Convert throw.
	/// </summary>
	private static float Float(OrderedDictionary data, string key, float fallback = 0) =>
		data.Contains(key) ? System.Convert.ToSingle(data[key]) : fallback;

	/// <summary>
	/// Same as Float: a missing key gives fallback, and an unconvertible value throws.
	/// </summary>
	private static int Int(OrderedDictionary data, string key, int fallback = 0) =>
		data.Contains(key) ? System.Convert.ToInt32(data[key]) : fallback;
}
