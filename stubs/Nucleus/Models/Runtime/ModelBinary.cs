/*
 * Stand-in for the engine's model writers: ModelBinary writes a ModelData in the binary skeleton
 * layout that ModelBinaryReader reads (bones, slots, constraints, skins of every attachment kind,
 * events, animations with bone, slot, constraint, deform, draw order and event timelines);
 * ModelRefJSON writes the same data as JSON, each shared object once and referred to after. With
 * PackAtlas on, a writer also packs the attachments' images into an atlas beside the model.
 */
using System.Buffers.Binary;
using System.Text;
using Newtonsoft.Json;
using Nucleus.Common.Types;

namespace Nucleus.Models.Runtime;

public abstract class ModelWriter
{
	public bool PackAtlas { get; set; }
	public AtlasPackSettings PackSettings { get; set; } = new();
	/// <summary>The atlas the last save packed; null when it packed none.</summary>
	public PackedAtlas? LastAtlas { get; protected set; }

	public abstract void SaveModelToFile(string path, ModelData data);

	/// <summary>Packs the images when asked to, as a PNG (and its region list) named like the model file.</summary>
	protected void Pack(string path, ModelData data)
		=> LastAtlas = PackAtlas ? PackedAtlas.Pack(data, PackSettings, Path.ChangeExtension(path, ".png")) : null;
}

public class ModelRefJSON : ModelWriter
{
	public override void SaveModelToFile(string path, ModelData data)
	{
		File.WriteAllText(path, JsonConvert.SerializeObject(data, new JsonSerializerSettings
		{
			Formatting = Formatting.Indented,
			PreserveReferencesHandling = PreserveReferencesHandling.Objects,
		}));
		Pack(path, data);
	}
}

public class ModelBinary : ModelWriter
{
	public override void SaveModelToFile(string path, ModelData data)
	{
		File.WriteAllBytes(path, Write(data));
		Pack(path, data);
	}

	public static byte[] Write(ModelData data)
	{
		Writer body = new();
		body.VarInt(data.BoneDatas.Count);
		foreach (BoneData bone in data.BoneDatas)
		{
			body.String(bone.Name);
			if (bone.Index > 0) body.VarInt(bone.Parent!.Index);
			foreach (float f in new[] { bone.Rotation, bone.X, bone.Y, bone.ScaleX, bone.ScaleY, bone.ShearX, bone.ShearY, bone.Length })
				body.Float(f);
			body.Byte(0);
			body.Byte(0);
		}
		body.VarInt(data.SlotDatas.Count);
		foreach (SlotData slot in data.SlotDatas)
		{
			body.String(slot.Name);
			body.VarInt(slot.Bone.Index);
			body.Color(slot.Color);
			body.Int(-1);
			body.Ref(slot.AttachmentName);
			body.Byte(0);
		}
		body.VarInt(data.IkConstraints.Count);
		foreach (IkConstraintData ik in data.IkConstraints)
		{
			WriteConstraint(body, ik, ik.Target.Index);
			body.Float(ik.Mix); body.Float(ik.Softness);
			body.Byte((byte)(sbyte)ik.BendDirection);
			foreach (bool flag in new[] { ik.Compress, ik.Stretch, ik.Uniform })
				body.Byte(flag ? (byte)1 : (byte)0);
		}
		body.VarInt(data.TransformConstraints.Count);
		foreach (TransformConstraintData transform in data.TransformConstraints)
		{
			WriteConstraint(body, transform, transform.Target.Index);
			body.Byte(transform.Local ? (byte)1 : (byte)0);
			body.Byte(transform.Relative ? (byte)1 : (byte)0);
			foreach (float f in new[] { transform.OffsetRotation, transform.OffsetX, transform.OffsetY, transform.OffsetScaleX, transform.OffsetScaleY,
				transform.OffsetShearY, transform.RotateMix, transform.TranslateMix, transform.ScaleMix, transform.ShearMix })
				body.Float(f);
		}
		body.VarInt(data.PathConstraints.Count);
		foreach (PathConstraintData path in data.PathConstraints)
		{
			WriteConstraint(body, path, path.Target.Index);
			body.Byte((byte)path.PositionMode); body.Byte((byte)path.SpacingMode); body.Byte((byte)path.RotateMode);
			foreach (float f in new[] { path.OffsetRotation, path.Position, path.Spacing, path.RotateMix, path.TranslateMix })
				body.Float(f);
		}

		Skin defaultSkin = data.DefaultSkin ?? new("default");
		WriteSkin(body, defaultSkin);
		List<Skin> skins = data.Skins.Where(x => x != defaultSkin).ToList();
		body.VarInt(skins.Count);
		foreach (Skin skin in skins)
		{
			body.Ref(skin.Name);
			WriteIndices(body, skin.Bones.Select(x => x.Index));
			WriteIndices(body, skin.Constraints.OfType<IkConstraintData>().Select(x => data.IkConstraints.IndexOf(x)));
			WriteIndices(body, skin.Constraints.OfType<TransformConstraintData>().Select(x => data.TransformConstraints.IndexOf(x)));
			WriteIndices(body, skin.Constraints.OfType<PathConstraintData>().Select(x => data.PathConstraints.IndexOf(x)));
			WriteSkin(body, skin);
		}
		body.VarInt(data.Events.Count);
		foreach (EventData e in data.Events)
		{
			body.Ref(e.Name); body.VarInt(e.Int); body.Float(e.Float); body.String(e.String); body.String(e.AudioPath);
			if (e.AudioPath != null) { body.Float(e.Volume); body.Float(e.Balance); }
		}

		body.VarInt(data.Animations.Count);
		foreach (Animation animation in data.Animations)
			WriteAnimation(body, animation, data);

		Writer head = new();
		head.String(null); head.String(null);
		head.Zeros(16);
		head.Byte(0);
		head.VarInt(body.Refs.Count);
		foreach (string text in body.Refs)
			head.String(text);
		return [.. head.Bytes, .. body.Bytes];
	}

	private static void WriteConstraint(Writer w, ConstraintData constraint, int target)
	{
		w.String(constraint.Name);
		w.VarInt(constraint.Order);
		w.Byte(constraint.SkinRequired ? (byte)1 : (byte)0);
		WriteIndices(w, constraint.Bones.Select(x => x.Index));
		w.VarInt(target);
	}

	private static void WriteIndices(Writer w, IEnumerable<int> indices)
	{
		List<int> list = [.. indices];
		w.VarInt(list.Count);
		list.ForEach(w.VarInt);
	}

	private static void WriteFloats(Writer w, float[] values)
	{
		w.VarInt(values.Length);
		foreach (float f in values)
			w.Float(f);
	}

	/// <summary>Attachment kinds: 0 region, 1 mesh, 2 path, 3 clipping.</summary>
	private static void WriteSkin(Writer w, Skin skin)
	{
		var bySlot = skin.Attachments.GroupBy(x => x.Key.Slot).ToList();
		w.VarInt(bySlot.Count);
		foreach (var slot in bySlot)
		{
			w.VarInt(slot.Key);
			w.VarInt(slot.Count());
			foreach (var (key, attachment) in slot)
			{
				w.Ref(key.Name);
				w.Ref(attachment.Name == key.Name ? null : attachment.Name);
				w.Byte(attachment switch { RegionAttachment => 0, MeshAttachment => 1, PathAttachment => 2, _ => 3 });
				switch (attachment)
				{
					case RegionAttachment region:
						w.Ref(region.Path == region.Name ? null : region.Path);
						foreach (float f in new[] { region.Rotation, region.X, region.Y, region.ScaleX, region.ScaleY, region.Width, region.Height })
							w.Float(f);
						w.Color(region.Color);
						break;
					case MeshAttachment mesh:
						w.Ref(mesh.Path == mesh.Name ? null : mesh.Path);
						w.Float(mesh.Width); w.Float(mesh.Height);
						WriteFloats(w, mesh.UVs);
						WriteIndices(w, mesh.Triangles);
						w.VarInt(mesh.HullLength);
						break;
					case PathAttachment path:
						w.Byte(path.Closed ? (byte)1 : (byte)0);
						w.Byte(path.ConstantSpeed ? (byte)1 : (byte)0);
						WriteFloats(w, path.Lengths);
						break;
					case ClippingAttachment clipping:
						w.VarInt(clipping.EndSlot == null ? 0 : clipping.EndSlot.Index + 1);
						break;
				}
				if (attachment is VertexAttachment vertices)
				{
					w.Color(vertices.Color);
					w.VarInt(vertices.VertexCount);
					w.Byte(vertices.Bones == null ? (byte)0 : (byte)1);
					if (vertices.Bones != null)
						WriteIndices(w, vertices.Bones);
					WriteFloats(w, vertices.Vertices);
				}
			}
		}
	}

	private static void WriteAnimation(Writer w, Animation animation, ModelData data)
	{
		w.String(animation.Name);
		var slotTimelines = animation.Timelines.Where(x => x is AttachmentTimeline or SlotColorTimeline)
			.GroupBy(x => x is AttachmentTimeline a ? a.SlotIndex : ((SlotColorTimeline)x).SlotIndex).ToList();
		w.VarInt(slotTimelines.Count);
		foreach (var slot in slotTimelines)
		{
			w.VarInt(slot.Key);
			w.VarInt(slot.Count());
			foreach (Timeline timeline in slot)
			{
				w.Byte(timeline is AttachmentTimeline ? (byte)0 : ((SlotColorTimeline)timeline).Darks == null ? (byte)1 : (byte)2);
				w.VarInt(timeline.Times.Length);
				for (int f = 0; f < timeline.Times.Length; f++)
				{
					w.Float(timeline.Times[f]);
					if (timeline is AttachmentTimeline attachments)
						w.Ref(attachments.Names[f]);
					else
					{
						w.Color(((SlotColorTimeline)timeline).Colors[f]);
						if (((SlotColorTimeline)timeline).Darks is { } darks) w.Color(darks[f]);
						WriteCurve(w, timeline, f);
					}
				}
			}
		}
		var boneTimelines = animation.Timelines.OfType<BoneTimeline>().GroupBy(x => x.BoneIndex).ToList();
		w.VarInt(boneTimelines.Count);
		foreach (var bone in boneTimelines)
		{
			w.VarInt(bone.Key);
			w.VarInt(bone.Count());
			foreach (BoneTimeline timeline in bone)
			{
				w.Byte((byte)timeline.Property);
				w.VarInt(timeline.Times.Length);
				for (int f = 0; f < timeline.Times.Length; f++)
				{
					w.Float(timeline.Times[f]);
					w.Float(timeline.X[f]);
					if (timeline.Property != BoneProperty.Rotate) w.Float(timeline.Y[f]);
					WriteCurve(w, timeline, f);
				}
			}
		}
		// IK, transform and path constraint timelines, then deform timelines.
		for (int section = 0; section < 3; section++)
		{
			var constraints = animation.Timelines.OfType<ConstraintTimeline>().Where(x => Math.Min((int)x.Property, 2) == section).ToList();
			w.VarInt(constraints.Count);
			foreach (ConstraintTimeline timeline in constraints)
			{
				w.Byte((byte)timeline.Property);
				w.VarInt(timeline.ConstraintIndex);
				w.VarInt(timeline.Times.Length);
				int count = ConstraintTimeline.ValueCount(timeline.Property);
				for (int f = 0; f < timeline.Times.Length; f++)
				{
					w.Float(timeline.Times[f]);
					for (int v = 0; v < count; v++)
						w.Float(timeline.Values[f * count + v]);
					WriteCurve(w, timeline, f);
				}
			}
		}
		var deforms = animation.Timelines.OfType<DeformTimeline>().ToList();
		w.VarInt(deforms.Count);
		foreach (DeformTimeline timeline in deforms)
		{
			w.VarInt(timeline.SlotIndex);
			w.Ref(timeline.Attachment);
			w.VarInt(timeline.Times.Length);
			for (int f = 0; f < timeline.Times.Length; f++)
			{
				w.Float(timeline.Times[f]);
				WriteFloats(w, timeline.Offsets[f]);
				WriteCurve(w, timeline, f);
			}
		}
		DrawOrderTimeline? drawOrder = animation.Timelines.OfType<DrawOrderTimeline>().FirstOrDefault();
		w.VarInt(drawOrder?.Times.Length ?? 0);
		for (int f = 0; f < (drawOrder?.Times.Length ?? 0); f++)
		{
			w.Float(drawOrder!.Times[f]);
			int[]? order = drawOrder.Orders[f];
			// Each slot that moved is written with how far it moved; the reader fills the others in.
			var moved = order == null ? [] : Enumerable.Range(0, order.Length).Where(i => order[i] != i).OrderBy(i => order[i]).ToList();
			w.VarInt(moved.Count);
			if (moved.Count == 0) w.VarInt(0);
			foreach (int place in moved)
			{
				w.VarInt(order![place]);
				w.VarInt(place - order[place]);
			}
		}
		Event[] events = [.. animation.Timelines.OfType<EventTimeline>().SelectMany(x => x.Events)];
		w.VarInt(events.Length);
		foreach (Event e in events)
		{
			w.Float(e.Time);
			w.VarInt(data.Events.IndexOf(e.Data));
			w.VarInt(e.Int);
			w.Float(e.Float);
			w.Byte(e.String != null ? (byte)1 : (byte)0);
			if (e.String != null) w.String(e.String);
			if (e.Data.AudioPath != null) { w.Float(e.Volume); w.Float(e.Balance); }
		}
	}

	private static void WriteCurve(Writer w, Timeline timeline, int key)
	{
		if (key == timeline.Times.Length - 1)
			return;
		w.Byte(timeline.Curves[key]);
		if (timeline.Curves[key] == 2)
			for (int i = 0; i < 4; i++)
				w.Float(timeline.Beziers[key * 4 + i]);
	}

	private sealed class Writer
	{
		public readonly List<byte> Bytes = [];
		public readonly List<string> Refs = [];

		public void Byte(byte value) => Bytes.Add(value);
		public void Zeros(int count) => Bytes.AddRange(new byte[count]);

		public void Int(int value)
		{
			Span<byte> span = stackalloc byte[4];
			BinaryPrimitives.WriteInt32BigEndian(span, value);
			Bytes.AddRange(span.ToArray());
		}

		public void Float(float value) => Int(BitConverter.SingleToInt32Bits(value));
		public void Color(Color c) => Int((int)((uint)c.R << 24 | (uint)c.G << 16 | (uint)c.B << 8 | (uint)c.A));

		public void VarInt(int value)
		{
			uint v = (uint)value;
			for (; v >= 0x80; v >>= 7)
				Byte((byte)(v | 0x80));
			Byte((byte)v);
		}

		public void String(string? text)
		{
			if (text == null) { VarInt(0); return; }
			byte[] utf8 = Encoding.UTF8.GetBytes(text);
			VarInt(utf8.Length + 1);
			Bytes.AddRange(utf8);
		}

		public void Ref(string? text)
		{
			if (text == null) { VarInt(0); return; }
			int index = Refs.IndexOf(text);
			if (index < 0) { Refs.Add(text); index = Refs.Count - 1; }
			VarInt(index + 1);
		}
	}
}
