/*
 * Stand-in for the engine's model runtime: reads the binary skeleton layout (big-endian numbers,
 * varints, strings with a length plus one, a table of shared strings in the header) into a
 * ModelData: bones, slots, constraints, skins of every attachment kind, events, and animations
 * with bone, slot, constraint, deform, draw order and event timelines, as ModelBinary writes them.
 */
using System.Buffers.Binary;
using System.Text;
using Nucleus.Common.Types;

namespace Nucleus.Models.Runtime;

public static class ModelBinaryReader
{
	public static ModelData Read(byte[] bytes, string? name = null)
	{
		Reader r = new(bytes);
		ModelData data = new() { Name = name };
		r.String(); r.String();
		r.Float(); r.Float(); r.Float(); r.Float();
		if (r.Bool())
			throw new NotSupportedException("Skeletons with nonessential data aren't supported.");
		int refs = r.VarInt();
		for (int i = 0; i < refs; i++)
			r.Refs.Add(r.String()!);

		int bones = r.VarInt();
		for (int i = 0; i < bones; i++)
		{
			string boneName = r.String()!;
			BoneData bone = new(i, boneName, i == 0 ? null : data.BoneDatas[r.VarInt()])
			{
				Rotation = r.Float(), X = r.Float(), Y = r.Float(), ScaleX = r.Float(), ScaleY = r.Float(),
				ShearX = r.Float(), ShearY = r.Float(), Length = r.Float(),
			};
			r.Byte();
			r.Bool();
			data.BoneDatas.Add(bone);
		}

		int slots = r.VarInt();
		for (int i = 0; i < slots; i++)
		{
			string slotName = r.String()!;
			SlotData slot = new(i, slotName, data.BoneDatas[r.VarInt()]) { Color = r.Color() };
			r.Int();
			slot.AttachmentName = r.Ref();
			r.Byte();
			data.SlotDatas.Add(slot);
		}
		for (int i = r.VarInt(); i > 0; i--)
		{
			IkConstraintData ik = ReadConstraint(r, data, new IkConstraintData(r.String()!));
			ik.Target = data.BoneDatas[r.VarInt()];
			(ik.Mix, ik.Softness, ik.BendDirection) = (r.Float(), r.Float(), (sbyte)r.Byte());
			(ik.Compress, ik.Stretch, ik.Uniform) = (r.Bool(), r.Bool(), r.Bool());
			data.IkConstraints.Add(ik);
		}
		for (int i = r.VarInt(); i > 0; i--)
		{
			TransformConstraintData transform = ReadConstraint(r, data, new TransformConstraintData(r.String()!));
			transform.Target = data.BoneDatas[r.VarInt()];
			(transform.Local, transform.Relative) = (r.Bool(), r.Bool());
			(transform.OffsetRotation, transform.OffsetX, transform.OffsetY) = (r.Float(), r.Float(), r.Float());
			(transform.OffsetScaleX, transform.OffsetScaleY, transform.OffsetShearY) = (r.Float(), r.Float(), r.Float());
			(transform.RotateMix, transform.TranslateMix, transform.ScaleMix, transform.ShearMix) = (r.Float(), r.Float(), r.Float(), r.Float());
			data.TransformConstraints.Add(transform);
		}
		for (int i = r.VarInt(); i > 0; i--)
		{
			PathConstraintData path = ReadConstraint(r, data, new PathConstraintData(r.String()!));
			path.Target = data.SlotDatas[r.VarInt()];
			(path.PositionMode, path.SpacingMode, path.RotateMode) = ((PositionMode)r.Byte(), (SpacingMode)r.Byte(), (RotateMode)r.Byte());
			(path.OffsetRotation, path.Position, path.Spacing, path.RotateMix, path.TranslateMix) = (r.Float(), r.Float(), r.Float(), r.Float(), r.Float());
			data.PathConstraints.Add(path);
		}

		data.DefaultSkin = ReadSkin(r, new Skin("default"), data);
		data.Skins.Add(data.DefaultSkin);
		int skins = r.VarInt();
		for (int i = 0; i < skins; i++)
		{
			Skin skin = new(r.Ref()!);
			skin.Bones.AddRange(r.Indices().Select(x => data.BoneDatas[x]));
			skin.Constraints.AddRange(r.Indices().Select(x => data.IkConstraints[x]));
			skin.Constraints.AddRange(r.Indices().Select(x => data.TransformConstraints[x]));
			skin.Constraints.AddRange(r.Indices().Select(x => data.PathConstraints[x]));
			data.Skins.Add(ReadSkin(r, skin, data));
		}

		int events = r.VarInt();
		for (int i = 0; i < events; i++)
		{
			EventData e = new(r.Ref()!) { Int = r.VarInt(), Float = r.Float(), String = r.String(), AudioPath = r.String() };
			if (e.AudioPath != null) (e.Volume, e.Balance) = (r.Float(), r.Float());
			data.Events.Add(e);
		}

		int animations = r.VarInt();
		for (int i = 0; i < animations; i++)
			data.Animations.Add(ReadAnimation(r, slots, data.Events));
		return data;
	}

	private static T ReadConstraint<T>(Reader r, ModelData data, T constraint) where T : ConstraintData
	{
		(constraint.Order, constraint.SkinRequired) = (r.VarInt(), r.Bool());
		constraint.Bones.AddRange(r.Indices().Select(x => data.BoneDatas[x]));
		return constraint;
	}

	private static Skin ReadSkin(Reader r, Skin skin, ModelData data)
	{
		int slots = r.VarInt();
		for (int i = 0; i < slots; i++)
		{
			int slot = r.VarInt();
			int count = r.VarInt();
			for (int a = 0; a < count; a++)
			{
				string key = r.Ref()!;
				string name = r.Ref() ?? key;
				byte kind = r.Byte();
				Attachment attachment = kind switch
				{
					0 => new RegionAttachment(name)
					{
						Path = r.Ref() ?? name, Rotation = r.Float(), X = r.Float(), Y = r.Float(),
						ScaleX = r.Float(), ScaleY = r.Float(), Width = r.Float(), Height = r.Float(), Color = r.Color(),
					},
					1 => new MeshAttachment(name) { Path = r.Ref() ?? name, Width = r.Float(), Height = r.Float(), UVs = r.Floats(), Triangles = r.Indices(), HullLength = r.VarInt() },
					2 => new PathAttachment(name) { Closed = r.Bool(), ConstantSpeed = r.Bool(), Lengths = r.Floats() },
					3 => new ClippingAttachment(name) { EndSlot = r.VarInt() is > 0 and var end ? data.SlotDatas[end - 1] : null },
					_ => throw new NotSupportedException($"Attachment kind {kind} isn't supported."),
				};
				if (attachment is VertexAttachment vertices)
				{
					(vertices.Color, vertices.VertexCount) = (r.Color(), r.VarInt());
					vertices.Bones = r.Bool() ? r.Indices() : null;
					vertices.Vertices = r.Floats();
				}
				skin.Attachments[(slot, key)] = attachment;
			}
		}
		return skin;
	}

	private static Animation ReadAnimation(Reader r, int slotCount, List<EventData> events)
	{
		Animation animation = new(r.String()!);
		List<Timeline> timelines = animation.Timelines;

		int slotTimelines = r.VarInt();
		for (int i = 0; i < slotTimelines; i++)
		{
			int slot = r.VarInt();
			int kinds = r.VarInt();
			for (int k = 0; k < kinds; k++)
			{
				byte type = r.Byte();
				int keys = r.VarInt();
				switch (type)
				{
					case 0:
						AttachmentTimeline attachments = new(slot, keys);
						for (int f = 0; f < keys; f++)
							(attachments.Times[f], attachments.Names[f]) = (r.Float(), r.Ref());
						timelines.Add(attachments);
						break;
					case 1:
					case 2:
						SlotColorTimeline colors = new(slot, keys);
						for (int f = 0; f < keys; f++)
						{
							colors.Times[f] = r.Float();
							colors.Colors[f] = r.Color();
							// The dark colour of two-colour keys isn't drawn.
							if (type == 2) (colors.Darks ??= new Color[keys])[f] = r.Color();
							ReadCurve(r, colors, f);
						}
						timelines.Add(colors);
						break;
					default:
						throw new NotSupportedException($"Slot timeline {type} isn't supported.");
				}
			}
		}

		int boneTimelines = r.VarInt();
		for (int i = 0; i < boneTimelines; i++)
		{
			int bone = r.VarInt();
			int kinds = r.VarInt();
			for (int k = 0; k < kinds; k++)
			{
				byte type = r.Byte();
				if (type > 3)
					throw new NotSupportedException($"Bone timeline {type} isn't supported.");
				int keys = r.VarInt();
				BoneTimeline timeline = new((BoneProperty)type, bone, keys);
				for (int f = 0; f < keys; f++)
				{
					timeline.Times[f] = r.Float();
					timeline.X[f] = r.Float();
					if (type != 0) timeline.Y[f] = r.Float();
					ReadCurve(r, timeline, f);
				}
				timelines.Add(timeline);
			}
		}
		// IK, transform and path constraint timelines, a section each.
		for (int section = 0; section < 3; section++)
			for (int i = r.VarInt(); i > 0; i--)
			{
				ConstraintProperty property = (ConstraintProperty)r.Byte();
				int constraint = r.VarInt(), keys = r.VarInt(), count = ConstraintTimeline.ValueCount(property);
				ConstraintTimeline timeline = new(property, constraint, keys);
				for (int f = 0; f < keys; f++)
				{
					timeline.Times[f] = r.Float();
					for (int v = 0; v < count; v++)
						timeline.Values[f * count + v] = r.Float();
					ReadCurve(r, timeline, f);
				}
				timelines.Add(timeline);
			}
		for (int i = r.VarInt(); i > 0; i--)
		{
			int slot = r.VarInt();
			string attachment = r.Ref()!;
			DeformTimeline timeline = new(slot, attachment, r.VarInt());
			for (int f = 0; f < timeline.Times.Length; f++)
			{
				(timeline.Times[f], timeline.Offsets[f]) = (r.Float(), r.Floats());
				ReadCurve(r, timeline, f);
			}
			timelines.Add(timeline);
		}

		int drawOrders = r.VarInt();
		if (drawOrders > 0)
		{
			DrawOrderTimeline timeline = new(drawOrders);
			for (int f = 0; f < drawOrders; f++)
			{
				timeline.Times[f] = r.Float();
				int offsets = r.VarInt();
				if (offsets == 0)
				{
					r.VarInt();
					continue;
				}
				timeline.Orders[f] = ReadDrawOrder(r, slotCount, offsets);
			}
			timelines.Add(timeline);
		}

		int eventKeys = r.VarInt();
		if (eventKeys > 0)
		{
			EventTimeline fired = new(eventKeys);
			for (int i = 0; i < eventKeys; i++)
			{
				float time = r.Float();
				Event e = new(time, events[r.VarInt()]) { Int = r.VarInt(), Float = r.Float() };
				if (r.Bool()) e.String = r.String();
				if (e.Data.AudioPath != null) (e.Volume, e.Balance) = (r.Float(), r.Float());
				(fired.Times[i], fired.Events[i]) = (time, e);
			}
			timelines.Add(fired);
		}

		foreach (Timeline timeline in timelines)
			animation.Duration = MathF.Max(animation.Duration, timeline.Times.Length > 0 ? timeline.Times[^1] : 0);
		return animation;
	}

	/// <summary>Moves the listed slots by their offsets and fills the other places in setup order.</summary>
	private static int[] ReadDrawOrder(Reader r, int slotCount, int offsets)
	{
		int[] order = new int[slotCount];
		Array.Fill(order, -1);
		int[] unchanged = new int[slotCount - offsets];
		int original = 0, next = 0;
		for (int i = 0; i < offsets; i++)
		{
			int slot = r.VarInt();
			while (original != slot)
				unchanged[next++] = original++;
			order[original + r.VarInt()] = original++;
		}
		while (original < slotCount)
			unchanged[next++] = original++;
		for (int i = slotCount - 1; i >= 0; i--)
			if (order[i] == -1)
				order[i] = unchanged[--next];
		return order;
	}

	/// <summary>Every key but the last is followed by its curve.</summary>
	private static void ReadCurve(Reader r, Timeline timeline, int key)
	{
		if (key == timeline.Times.Length - 1)
			return;
		timeline.Curves[key] = r.Byte();
		if (timeline.Curves[key] == 2)
			for (int i = 0; i < 4; i++)
				timeline.Beziers[key * 4 + i] = r.Float();
	}

	private sealed class Reader(byte[] bytes)
	{
		public readonly List<string> Refs = [];
		private int position;

		public byte Byte() => bytes[position++];
		public bool Bool() => Byte() != 0;

		public int Int()
		{
			int value = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(position));
			position += 4;
			return value;
		}

		public float Float() => BitConverter.Int32BitsToSingle(Int());

		/// <summary>RGBA, red in the top byte.</summary>
		public Color Color()
		{
			uint value = (uint)Int();
			return new((int)(value >> 24), (int)(value >> 16) & 0xFF, (int)(value >> 8) & 0xFF, (int)value & 0xFF);
		}

		public int VarInt()
		{
			uint value = 0;
			for (int shift = 0; ; shift += 7)
			{
				byte b = Byte();
				value |= (uint)(b & 0x7F) << shift;
				if (b < 0x80)
					return (int)value;
			}
		}

		public string? String()
		{
			int length = VarInt();
			if (length == 0)
				return null;
			string text = Encoding.UTF8.GetString(bytes, position, length - 1);
			position += length - 1;
			return text;
		}

		public int[] Indices() => [.. Enumerable.Range(0, VarInt()).Select(_ => VarInt())];
		public float[] Floats() => [.. Enumerable.Range(0, VarInt()).Select(_ => Float())];

		public string? Ref()
		{
			int index = VarInt();
			return index == 0 ? null : Refs[index - 1];
		}
	}
}
