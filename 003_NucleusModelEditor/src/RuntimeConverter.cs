/*
 * Builds the runtime data of an editor model for export: its bones parents first, its slots in
 * setup draw order with their setup attachment, and the region attachments of the default skin
 * and of each skin not excluded, and the bone timelines of its animations.
 */
using Nucleus.Models;
using Nucleus.Models.Runtime;

namespace Nucleus.ModelEditor;

public class RuntimeConverter
{
	public HashSet<EditorSkin> ExcludedSkins { get; } = [];

	public ModelData LoadModelFromEditor(EditorModel model)
	{
		ModelData data = new() { Name = model.Name };
		var bones = new Dictionary<EditorBone, BoneData>();
		foreach (EditorBone bone in model.GetAllBones())
		{
			BoneData boneData = new(data.BoneDatas.Count, bone.Name, bone.Parent == null ? null : bones[bone.Parent])
			{
				X = bone.SetupPositionX, Y = bone.SetupPositionY, Rotation = bone.SetupRotation,
				ScaleX = bone.SetupScaleX, ScaleY = bone.SetupScaleY, ShearX = bone.SetupShearX, ShearY = bone.SetupShearY,
				Length = bone.Length,
			};
			bones[bone] = boneData;
			data.BoneDatas.Add(boneData);
		}

		data.DefaultSkin = new Skin("default");
		data.Skins.Add(data.DefaultSkin);
		var skins = model.Skins.Where(x => !ExcludedSkins.Contains(x)).ToDictionary(x => x, x => new Skin(x.Name));
		data.Skins.AddRange(skins.Values);
		foreach (EditorSlot slot in model.Slots)
		{
			SlotData slotData = new(data.SlotDatas.Count, slot.Name, bones[slot.Bone])
			{
				Color = slot.SetupColor,
				AttachmentName = slot.SetupActiveAttachment?.Name,
			};
			foreach (EditorRegionAttachment region in slot.Attachments.OfType<EditorRegionAttachment>())
			{
				Skin? skin = region.Skin == null ? data.DefaultSkin : skins.GetValueOrDefault(region.Skin);
				skin?.Attachments[(slotData.Index, region.Name)] = new RegionAttachment(region.Name)
				{
					Path = region.Path ?? region.Name, X = region.Position.X, Y = region.Position.Y, Rotation = region.Rotation,
					ScaleX = region.Scale.X, ScaleY = region.Scale.Y, Color = region.Color,
				};
			}
			data.SlotDatas.Add(slotData);
		}
		foreach (EditorAnimation animation in model.Animations)
			data.Animations.Add(ConvertAnimation(animation, model.GetAllBones().ToList()));
		return data;
	}

	/// <summary>Bezier spans are written as linear keys this far apart, in seconds.</summary>
	private const double SAMPLE_STEP = 1 / 30.0;

	/// <summary>
	/// The runtime keys a bone property with one timeline of x, y pairs relative to the setup pose,
	/// so the editor's whole and split curves of one property merge, keyed at every key of either.
	/// </summary>
	private static Animation ConvertAnimation(EditorAnimation editor, List<EditorBone> bones)
	{
		Animation animation = new(editor.Name);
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
			FCurve<float>? curveX = property.Select(x => x.X).LastOrDefault(x => x != null);
			FCurve<float>? curveY = property.Select(x => x.Y).LastOrDefault(x => x != null);
			FCurve<float>[] curves = new[] { curveX, curveY }.OfType<FCurve<float>>().Where(x => x.Count > 0).ToArray();
			if (curves.Length == 0)
				continue;
			List<double> times = curves.SelectMany(c => c.Keyframes.Select(k => k.Time)).Distinct().Order().ToList();
			List<(double Time, byte Curve)> keys = [];
			for (int i = 0; i < times.Count; i++)
			{
				var starts = curves.Select(c => c.Keyframes[c.DetermineIndexAtTime(times[i])].Interpolation).ToList();
				bool stepped = starts.All(x => x == KeyframeInterpolation.Constant);
				keys.Add((times[i], stepped ? (byte)1 : (byte)0));
				if (i + 1 < times.Count && starts.Contains(KeyframeInterpolation.Bezier))
					for (double t = times[i] + SAMPLE_STEP; t < times[i + 1] - SAMPLE_STEP / 2; t += SAMPLE_STEP)
						keys.Add((t, 0));
			}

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
				timeline.X[f] = Relative(curveX, keys[f].Time, setup.x, property.Key.Property);
				timeline.Y[f] = Relative(curveY, keys[f].Time, setup.y, property.Key.Property);
			}
			animation.Timelines.Add(timeline);
			animation.Duration = MathF.Max(animation.Duration, timeline.Times[^1]);
		}
		return animation;
	}

	/// <summary>A curve's value as the runtime keys it: scale as a factor of the setup, the others as an offset.</summary>
	private static float Relative(FCurve<float>? curve, double time, float setup, BoneProperty property)
	{
		float value = curve is { Count: > 0 } ? curve.DetermineValueAtTime(time) : setup;
		if (property != BoneProperty.Scale)
			return value - setup;
		return setup == 0 ? 1 : value / setup;
	}
}
