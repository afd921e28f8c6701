/*
 * Builds the runtime data of an editor model for export: its bones parents first, its slots in
 * setup draw order with their setup attachment, its IK, transform and path constraints, its
 * events, the attachments of every kind of the default skin and of each skin not excluded (with
 * the skin's bones and constraints), and its animations' bone, slot colour, attachment,
 * constraint, deform and event timelines.
 */
using Nucleus.Models;
using Nucleus.Models.Runtime;

namespace Nucleus.ModelEditor;

public class RuntimeConverter
{
	/// <summary>
	/// Skins in this set get no runtime skin. Their attachments are dropped because the skin lookup
	/// in LoadModelFromEditor returns null for them. Attachments with no skin always go to the
	/// default skin, so the default skin can't be excluded this way.
	/// </summary>
	public HashSet<EditorSkin> ExcludedSkins { get; } = [];

	/// <summary>
	/// The steps run in dependency order. Bones come first, since slots, constraints and skins look
	/// them up in the bone map. Slots come before path constraints and clipping attachments.
	/// Constraints come before skins. Events and path constraints come before animations, which
	/// resolve them by index or name.
	/// </summary>
	public ModelData LoadModelFromEditor(EditorModel model)
	{
		ModelData data = new() { Name = model.Name };
		// GetAllBones must yield each parent before its children. Otherwise bones[bone.Parent]
		// throws KeyNotFoundException.
		var bones = new Dictionary<EditorBone, BoneData>();
		foreach (EditorBone bone in model.GetAllBones())
		{
			// The index is the list count before adding, so it equals the bone's position. For
			// example, the third bone gets 2. A root bone gets a null parent.
			BoneData boneData = new(data.BoneDatas.Count, bone.Name, bone.Parent == null ? null : bones[bone.Parent])
			{
				X = bone.SetupPositionX, Y = bone.SetupPositionY, Rotation = bone.SetupRotation,
				ScaleX = bone.SetupScaleX, ScaleY = bone.SetupScaleY, ShearX = bone.SetupShearX, ShearY = bone.SetupShearY,
				Length = bone.Length,
			};
			bones[bone] = boneData;
			data.BoneDatas.Add(boneData);
		}

		// Slots keep the model.Slots order, so a runtime slot's index equals model.Slots.IndexOf.
		// Path targets, clipping end slots, skin attachment keys and every slot timeline rely on
		// that.
		foreach (EditorSlot slot in model.Slots)
			data.SlotDatas.Add(new(data.SlotDatas.Count, slot.Name, bones[slot.Bone]) { Color = slot.SetupColor, AttachmentName = slot.SetupActiveAttachment?.Name });

		var constraints = new Dictionary<EditorConstraint, ConstraintData>();
		// Copies the shared constraint fields and resolves the constrained bones. It records the
		// editor-to-runtime mapping for skins and returns the runtime constraint so it can be
		// added inline.
		T Constraint<T>(EditorConstraint editor, T runtime) where T : ConstraintData
		{
			(runtime.Order, runtime.SkinRequired) = (editor.Order, editor.SkinRequired);
			runtime.Bones.AddRange(editor.Bones.Select(x => bones[x]));
			constraints[editor] = runtime;
			return runtime;
		}
		foreach (EditorIkConstraint ik in model.IkConstraints)
			data.IkConstraints.Add(Constraint(ik, new IkConstraintData(ik.Name)
			{
				Target = bones[ik.Target], Mix = ik.Mix, Softness = ik.Softness, BendDirection = ik.BendDirection,
				Compress = ik.Compress, Stretch = ik.Stretch, Uniform = ik.Uniform,
			}));
		foreach (EditorTransformConstraint t in model.TransformConstraints)
			data.TransformConstraints.Add(Constraint(t, new TransformConstraintData(t.Name)
			{
				Target = bones[t.Target], RotateMix = t.RotateMix, TranslateMix = t.TranslateMix, ScaleMix = t.ScaleMix, ShearMix = t.ShearMix,
				Local = t.Local, Relative = t.Relative, OffsetRotation = t.OffsetRotation, OffsetX = t.OffsetX, OffsetY = t.OffsetY,
				OffsetScaleX = t.OffsetScaleX, OffsetScaleY = t.OffsetScaleY, OffsetShearY = t.OffsetShearY,
			}));
		// Path constraints without a target are skipped entirely. This is why skins filter
		// constraints with ContainsKey, and why path timelines find their constraint by name
		// rather than by model index.
		foreach (EditorPathConstraint path in model.PathConstraints.Where(x => x.Target != null))
			data.PathConstraints.Add(Constraint(path, new PathConstraintData(path.Name)
			{
				Target = data.SlotDatas[model.Slots.IndexOf(path.Target!)], PositionMode = path.PositionMode, SpacingMode = path.SpacingMode,
				RotateMode = path.RotateMode, OffsetRotation = path.OffsetRotation, Position = path.Position, Spacing = path.Spacing,
				RotateMix = path.RotateMix, TranslateMix = path.TranslateMix,
			}));
		// Events are added in model order. Events() finds each event's data by its model index.
		foreach (EditorEvent e in model.Events)
			data.Events.Add(new(e.Name) { Int = e.Int, Float = e.Float, String = e.String, AudioPath = e.AudioPath, Volume = e.Volume, Balance = e.Balance });

		// A default skin is always created and is always first in data.Skins.
		data.DefaultSkin = new Skin("default");
		data.Skins.Add(data.DefaultSkin);
		// Each editor skin that is not excluded gets one runtime skin, keyed by the editor skin
		// for the attachment pass below.
		var skins = model.Skins.Where(x => !ExcludedSkins.Contains(x)).ToDictionary(x => x, x => new Skin(x.Name));
		foreach (var (editor, skin) in skins)
		{
			skin.Bones.AddRange(editor.Bones.Select(x => bones[x]));
			skin.Constraints.AddRange(editor.Constraints.Where(constraints.ContainsKey).Select(x => constraints[x]));
		}
		data.Skins.AddRange(skins.Values);
		foreach (EditorSlot slot in model.Slots)
			foreach (EditorAttachment attachment in slot.Attachments)
			{
				// An attachment with no skin goes to the default skin. One whose skin is excluded
				// gets null, and the null-conditional assignment then skips it without evaluating
				// ConvertAttachment.
				Skin? skin = attachment.Skin == null ? data.DefaultSkin : skins.GetValueOrDefault(attachment.Skin);
				// Attachments are keyed by (slot index, attachment name). If two attachments in
				// one slot and skin share a name, the later one overwrites the earlier.
				skin?.Attachments[(model.Slots.IndexOf(slot), attachment.Name)] = ConvertAttachment(attachment, model, data, bones);
			}
		foreach (EditorAnimation animation in model.Animations)
			data.Animations.Add(ConvertAnimation(animation, model, data));
		return data;
	}

	/// <summary>
	/// A region is converted directly. Any other attachment must be a vertex attachment, or the
	/// cast below throws.
	/// </summary>
	private static Attachment ConvertAttachment(EditorAttachment attachment, EditorModel model, ModelData data, Dictionary<EditorBone, BoneData> bones)
	{
		if (attachment is EditorRegionAttachment region)
		{
			// Width and height come from the image found by the path. The runtime path falls back
			// to the name when no path is set.
			Vector2F size = EditorRegionAttachment.ImageSize(region.Path);
			return new RegionAttachment(region.Name)
			{
				Path = region.Path ?? region.Name, X = region.Position.X, Y = region.Position.Y, Rotation = region.Rotation,
				ScaleX = region.Scale.X, ScaleY = region.Scale.Y, Color = region.Color, Width = size.X, Height = size.Y,
			};
		}
		EditorVertexAttachment editor = (EditorVertexAttachment)attachment;
		// This snapshot fixes the vertex numbering shared by UVs, triangles, positions and
		// weights.
		List<EditorVertex> order = [.. editor.GetVertices()];
		// For a mesh, UVs are interleaved u, v per vertex, and triangles are mapped to positions
		// in the snapshot. For example, the third vertex becomes 2. Anything that is neither a
		// mesh nor a path is cast to a clipping attachment.
		VertexAttachment runtime = editor switch
		{
			EditorMeshAttachment mesh => new MeshAttachment(mesh.Name)
			{
				Path = mesh.Path ?? mesh.Name, UVs = [.. order.SelectMany(v => new[] { v.U, v.V })], HullLength = mesh.ShapeEdges.Count,
				Triangles = [.. mesh.Triangles.Select(v => order.IndexOf(v))], Width = EditorRegionAttachment.ImageSize(mesh.Path).X, Height = EditorRegionAttachment.ImageSize(mesh.Path).Y,
			},
			EditorPathAttachment path => new PathAttachment(path.Name) { Closed = path.Closed, ConstantSpeed = path.ConstantSpeed, Lengths = [.. ((IPathSource)path).Lengths] },
			_ => new ClippingAttachment(editor.Name) { EndSlot = ((EditorClippingAttachment)editor).EndSlot is { } end ? data.SlotDatas[model.Slots.IndexOf(end)] : null },
		};
		runtime.Color = editor.Color;
		runtime.VertexCount = order.Count;
		// Unweighted vertices go into the bone's space through the attachment's own placement.
		Transformation placement = Transformation.CalculateWorldTransformation(editor.Position, editor.Rotation, editor.Scale, Vector2F.Zero, TransformMode.Normal);
		// Unweighted vertices are stored as flat x, y pairs and Bones stays unset. For example, 4
		// vertices give 8 floats.
		if (editor.Weights.Count == 0)
		{
			runtime.Vertices = [.. order.SelectMany(v => { Vector2F p = placement.LocalToWorld(v.X, v.Y); return new[] { p.X, p.Y }; })];
			return runtime;
		}
		// For each vertex, boneIndices gets its bone count followed by those bones' indices, and
		// values gets x, y, weight per bone. For example, a vertex weighted 0.7 to bone 2 and 0.3
		// to bone 5 adds 2, 2, 5 and x1, y1, 0.7, x2, y2, 0.3. A vertex with no positive weight
		// adds only 0.
		List<int> boneIndices = [];
		List<float> values = [];
		foreach (EditorVertex vertex in order)
		{
			// This is the same positive-weight filter as DeformLayout, so deform offsets line up
			// with this bone order.
			var entries = editor.Weights.Where(w => w.TryGetVertexWeight(vertex) > 0).ToList();
			boneIndices.Add(entries.Count);
			foreach (EditorWeights weights in entries)
			{
				weights.TryGetVertexInfo(vertex, out float weight, out Vector2F position);
				boneIndices.Add(bones[weights.Bone].Index);
				values.AddRange([position.X, position.Y, weight]);
			}
		}
		(runtime.Bones, runtime.Vertices) = ([.. boneIndices], [.. values]);
		return runtime;
	}

	/// <summary>The runtime's order of a vertex attachment's deform offsets: per vertex, itself if unweighted, else each of its bones.</summary>
	private static List<(EditorVertex Vertex, EditorBone? Bone)> DeformLayout(EditorVertexAttachment attachment)
		=> [.. attachment.GetVertices().SelectMany(v => attachment.Weights.Count == 0
			? [(v, (EditorBone?)null)]
			: attachment.Weights.Where(w => w.TryGetVertexWeight(v) > 0).Select(w => (v, (EditorBone?)w.Bone)))];

	/// <summary>Bezier spans are written as linear keys this far apart, in seconds.</summary>
	private const double SAMPLE_STEP = 1 / 30.0;

	/// <summary>
	/// The runtime keys a bone property with one timeline of x, y pairs relative to the setup pose,
	/// so the editor's whole and split curves of one property merge, keyed at every key of either.
	/// </summary>
	private static Animation ConvertAnimation(EditorAnimation editor, EditorModel model, ModelData data)
	{
		// This is the same traversal that built BoneDatas, so IndexOf here equals the runtime bone
		// index.
		List<EditorBone> bones = [.. model.GetAllBones()];
		Animation animation = new(editor.Name);
		// Whole and split bone timelines become (bone, property, X curve, Y curve) entries.
		// Non-bone timelines map to null and are dropped by OfType. Grouping merges, for example,
		// a bone's TranslateX and TranslateY timelines into one translate timeline.
		var properties = editor.Timelines.Select(x => x switch
		{
			RotationTimeline t => (t.Bone, BoneProperty.Rotate, t.Curve, null),
			TranslateTimeline t => (t.Bone, BoneProperty.Translate, t.CurveX, t.CurveY),
			TranslateXTimeline t => (t.Bone, BoneProperty.Translate, t.Curve, null),
			TranslateYTimeline t => (t.Bone, BoneProperty.Translate, null, t.Curve),
			ScaleTimeline t => (t.Bone, BoneProperty.Scale, t.CurveX, t.CurveY),
			ScaleXTimeline t => (t.Bone, BoneProperty.Scale, t.Curve, null),
			ScaleYTimeline t => (t.Bone, BoneProperty.Scale, null, t.Curve),
			ShearTimeline t => (t.Bone, BoneProperty.Shear, t.CurveX, t.CurveY),
			ShearXTimeline t => (t.Bone, BoneProperty.Shear, t.Curve, null),
			ShearYTimeline t => (t.Bone, BoneProperty.Shear, null, t.Curve),
			_ => ((EditorBone Bone, BoneProperty Property, FCurve<float>? X, FCurve<float>? Y)?)null,
		}).OfType<(EditorBone Bone, BoneProperty Property, FCurve<float>? X, FCurve<float>? Y)>()
			.GroupBy(x => (x.Bone, x.Property));
		foreach (var property in properties)
		{
			// When several timelines in a group supply an axis, the last non-null curve wins.
			FCurve<float>? curveX = property.Select(x => x.X).LastOrDefault(x => x != null);
			FCurve<float>? curveY = property.Select(x => x.Y).LastOrDefault(x => x != null);
			FCurve<float>[] curves = new[] { curveX, curveY }.OfType<FCurve<float>>().Where(x => x.Count > 0).ToArray();
			// A property with no keyed curve produces no timeline.
			if (curves.Length == 0)
				continue;
			List<(double Time, byte Curve)> keys = Keys(curves);

			// Rotation has no y. Its setup y is 0 and it has no Y curve, so Relative writes 0 for
			// every Y.
			EditorBone bone = property.Key.Bone;
			(float x, float y) setup = property.Key.Property switch
			{
				BoneProperty.Rotate => (bone.SetupRotation, 0),
				BoneProperty.Translate => (bone.SetupPositionX, bone.SetupPositionY),
				BoneProperty.Scale => (bone.SetupScaleX, bone.SetupScaleY),
				_ => (bone.SetupShearX, bone.SetupShearY),
			};
			BoneTimeline timeline = new(property.Key.Property, bones.IndexOf(bone), keys.Count);
			for (int f = 0; f < keys.Count; f++)
			{
				timeline.Times[f] = (float)keys[f].Time;
				timeline.Curves[f] = keys[f].Curve;
				// An axis with no curve takes its setup value, giving an offset of 0 or a scale
				// factor of 1. For example, translate X keyed at 15 with setup 10 gives 5.
				timeline.X[f] = Relative(curveX, keys[f].Time, setup.x, property.Key.Property);
				timeline.Y[f] = Relative(curveY, keys[f].Time, setup.y, property.Key.Property);
			}
			animation.Timelines.Add(timeline);
			// Keys are sorted, so Times[^1] is the last key. The duration becomes the latest key
			// time across all timelines.
			animation.Duration = MathF.Max(animation.Duration, timeline.Times[^1]);
		}

		int Slot(EditorSlot slot) => model.Slots.IndexOf(slot);
		// A keyed channel is clamped to 0 to 1 and scaled by 255, so 0.5 becomes 127.5. An unkeyed
		// channel keeps the setup component.
		float Channel(FCurve<float>? curve, double time, int setup) => curve is { Count: > 0 } ? Math.Clamp(curve.DetermineValueAtTime(time), 0, 1) * 255 : setup;
		// light always has four entries, with null for unkeyed channels. dark is either null or
		// three entries. Keys are taken from every non-null curve, and the Darks array exists only
		// for two-colour timelines.
		Timeline Colors(EditorSlot slot, FCurve<float>?[] light, FCurve<float>[]? dark) => Sample(
			[.. light.Concat(dark ?? []).OfType<FCurve<float>>()],
			n => new Nucleus.Models.Runtime.SlotColorTimeline(Slot(slot), n) { Darks = dark == null ? null : new Color[n] },
			(t, f, time) =>
			{
				Color setup = slot.SetupColor, setupDark = slot.SetupDarkColor;
				t.Colors[f] = new(Channel(light[0], time, setup.R), Channel(light[1], time, setup.G), Channel(light[2], time, setup.B), Channel(light[3], time, setup.A));
				if (dark != null)
					t.Darks![f] = new(Channel(dark[0], time, setupDark.R), Channel(dark[1], time, setupDark.G), Channel(dark[2], time, setupDark.B));
			});
		// Values are flattened with setup.Length floats per key. For IK, key f writes Values[f*5]
		// through Values[f*5+4]. curves[v] must match setup[v], and unkeyed ones fall back to it.
		Timeline Constraint(ConstraintProperty property, int index, IFCurve[] curves, float[] setup) => Sample(
			[.. curves.Cast<FCurve<float>>()], n => new ConstraintTimeline(property, index, n),
			(t, f, time) =>
			{
				for (int v = 0; v < setup.Length; v++)
					t.Values[f * setup.Length + v] = ((FCurve<float>)curves[v]) is { Count: > 0 } c ? c.DetermineValueAtTime(time) : setup[v];
			});
		// Bone timelines fall through to null here because they were converted above.
		foreach (EditorTimeline timeline in editor.Timelines)
		{
			Timeline? converted = timeline switch
			{
				SlotColorTimeline t => Colors(t.Slot, [t.CurveR, t.CurveG, t.CurveB, t.CurveA], null),
				SlotColorRGBTimeline t => Colors(t.Slot, [t.CurveR, t.CurveG, t.CurveB, null], null),
				SlotColorAlphaTimeline t => Colors(t.Slot, [null, null, null, t.CurveA], null),
				SlotTwoColorTimeline t => Colors(t.Slot, [t.CurveR, t.CurveG, t.CurveB, t.CurveA], [t.CurveR2, t.CurveG2, t.CurveB2]),
				ActiveAttachmentTimeline t => Attachments(Slot(t.Slot), t.Curve),
				IkConstraintTimeline t => Constraint(ConstraintProperty.Ik, model.IkConstraints.IndexOf(t.Constraint), t.KeyCurves,
					[t.Constraint.Mix, t.Constraint.Softness, t.Constraint.BendDirection, t.Constraint.Compress ? 1 : 0, t.Constraint.Stretch ? 1 : 0]),
				TransformConstraintTimeline t => Constraint(ConstraintProperty.Transform, model.TransformConstraints.IndexOf(t.Constraint), t.KeyCurves,
					[t.Constraint.RotateMix, t.Constraint.TranslateMix, t.Constraint.ScaleMix, t.Constraint.ShearMix]),
				PathPositionTimeline t => Constraint(ConstraintProperty.PathPosition, data.PathConstraints.FindIndex(x => x.Name == t.Constraint.Name), t.KeyCurves, [t.Constraint.Position]),
				PathSpacingTimeline t => Constraint(ConstraintProperty.PathSpacing, data.PathConstraints.FindIndex(x => x.Name == t.Constraint.Name), t.KeyCurves, [t.Constraint.Spacing]),
				PathMixTimeline t => Constraint(ConstraintProperty.PathMix, data.PathConstraints.FindIndex(x => x.Name == t.Constraint.Name), t.KeyCurves,
					[t.Constraint.RotateMix, t.Constraint.TranslateMix]),
				DeformTimeline t => Deform(Slot(t.Slot), t),
				EventTimeline t => Events(t, model, data),
				_ => null,
			};
			// Timelines that produce no keys, for example a colour timeline whose curves are all
			// empty, are left out.
			if (converted is not { Times.Length: > 0 })
				continue;
			animation.Timelines.Add(converted);
			animation.Duration = MathF.Max(animation.Duration, converted.Times[^1]);
		}
		return animation;
	}

	/// <summary>The key times of curves keyed together: each key of any curve, stepped where all are, and bezier spans sampled.</summary>
	private static List<(double Time, byte Curve)> Keys(FCurve<float>[] curves)
	{
		// Empty curves are removed so the index lookup below only runs on keyed curves.
		curves = [.. curves.Where(x => x.Count > 0)];
		// The key times are the union of all curves' times, deduplicated and sorted. For example,
		// keys at 0 and 1 plus a key at 0.5 give 0, 0.5, 1.
		List<double> times = curves.SelectMany(c => c.Keyframes.Select(k => k.Time)).Distinct().Order().ToList();
		List<(double Time, byte Curve)> keys = [];
		for (int i = 0; i < times.Count; i++)
		{
			// This takes, for each curve, the interpolation of the key that DetermineIndexAtTime
			// picks for this time.
			var starts = curves.Select(c => c.Keyframes[c.DetermineIndexAtTime(times[i])].Interpolation).ToList();
			// The curve byte is 1 (stepped) only when every curve holds constant; otherwise it is
			// 0.
			bool stepped = starts.All(x => x == KeyframeInterpolation.Constant);
			keys.Add((times[i], stepped ? (byte)1 : (byte)0));
			// A span where any curve is bezier gets linear keys every SAMPLE_STEP. Sampling stops
			// half a step short of the next key. For example, between 0 and 0.1 it adds about
			// 0.033 and 0.067 but not 0.1. The last key has no span after it.
			if (i + 1 < times.Count && starts.Contains(KeyframeInterpolation.Bezier))
				for (double t = times[i] + SAMPLE_STEP; t < times[i + 1] - SAMPLE_STEP / 2; t += SAMPLE_STEP)
					keys.Add((t, 0));
		}
		return keys;
	}

	/// <summary>A runtime timeline keyed at the curves' key times, its values filled in per key.</summary>
	private static T Sample<T>(FCurve<float>[] curves, Func<int, T> create, Action<T, int, double> fill) where T : Timeline
	{
		// Keys are computed once. create receives their count, and fill runs once per key, in time
		// order.
		var keys = Keys(curves);
		T timeline = create(keys.Count);
		for (int f = 0; f < keys.Count; f++)
		{
			(timeline.Times[f], timeline.Curves[f]) = ((float)keys[f].Time, keys[f].Curve);
			fill(timeline, f, keys[f].Time);
		}
		return timeline;
	}

	/// <summary>
	/// Attachment keys are copied as they are, with no sampling or curve bytes. A key with a null
	/// value writes a null name.
	/// </summary>
	private static Timeline Attachments(int slot, FCurve<EditorAttachment> curve)
	{
		AttachmentTimeline timeline = new(slot, curve.Keyframes.Count);
		for (int f = 0; f < curve.Keyframes.Count; f++)
			(timeline.Times[f], timeline.Names[f]) = ((float)curve.Keyframes[f].Time, curve.Keyframes[f].Value?.Name);
		return timeline;
	}

	/// <summary>The editor's offsets per vertex (and bone) in the runtime's order for the attachment.</summary>
	private static Timeline Deform(int slot, DeformTimeline deform)
	{
		// The layout is computed once and shared by every key's offset array.
		var layout = DeformLayout(deform.Attachment);
		return Sample([deform.Curve], n => new Nucleus.Models.Runtime.DeformTimeline(slot, deform.Attachment.Name, n), (t, f, time) =>
		{
			// A null evaluation is treated as empty, so that key's offsets stay all zero.
			float[] offsets = deform.Evaluate(time) ?? [];
			// Each key gets its own array of two floats per layout entry. Entries with no matching
			// editor offset stay 0.
			t.Offsets[f] = new float[layout.Count * 2];
			// The i-th editor pair belongs to Vertices[i] and, if present, Bones[i]. The loop
			// stops when either the vertices or the offset pairs run out.
			for (int i = 0; i < deform.Vertices.Count && i * 2 + 1 < offsets.Length; i++)
			{
				// A (vertex, bone) pair missing from the layout, such as a bone that no longer
				// weights the vertex, gives -1 and is dropped.
				int at = layout.IndexOf((deform.Vertices[i], i < deform.Bones.Count ? deform.Bones[i] : null));
				if (at >= 0)
					(t.Offsets[f][at * 2], t.Offsets[f][at * 2 + 1]) = (offsets[i * 2], offsets[i * 2 + 1]);
			}
		});
	}

	private static Timeline Events(EventTimeline editor, EditorModel model, ModelData data)
	{
		// Each keyframe may hold several events, and each becomes its own entry at the key's time.
		// For example, two events at 1.0 give two entries at 1.0. A null value adds none.
		var keys = editor.Keys.Keyframes.SelectMany(k => (k.Value ?? []).Select(e => (Time: (float)k.Time, Key: e))).ToList();
		Nucleus.Models.Runtime.EventTimeline timeline = new(keys.Count);
		for (int f = 0; f < keys.Count; f++)
		{
			var (time, key) = keys[f];
			timeline.Times[f] = time;
			// The event data is found by model index, which matches because data.Events was filled
			// in model order.
			timeline.Events[f] = new(time, data.Events[model.Events.IndexOf(key.Event)])
			{
				Int = key.Int, Float = key.Float, String = key.String, Volume = key.Volume, Balance = key.Balance,
			};
		}
		return timeline;
	}

	/// <summary>A curve's value as the runtime keys it: scale as a factor of the setup, the others as an offset.</summary>
	private static float Relative(FCurve<float>? curve, double time, float setup, BoneProperty property)
	{
		// With no keyed curve, the value is the setup value, which makes the result 0 or 1.
		float value = curve is { Count: > 0 } ? curve.DetermineValueAtTime(time) : setup;
		if (property != BoneProperty.Scale)
			return value - setup;
		// Scale becomes a factor of the setup, so setup 2 and value 3 give 1.5. A zero setup
		// returns 1 to avoid dividing by zero. Other properties become offsets, so rotation setup
		// 30 and value 45 give 15.
		return setup == 0 ? 1 : value / setup;
	}
}
