/*
 * Stand-in for the engine's model runtime: reads the binary skeleton layout (big-endian numbers,
 * varints, strings with a length plus one, a table of shared strings in the header) into a
 * ModelData. It reads bones, slots, skins of region attachments, and animations with bone, slot
 * and draw order timelines; events are read past. Constraints, other attachment kinds and other
 * timelines are refused.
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
		Refuse(r, 3, "constraints");

		data.DefaultSkin = ReadSkin(r, new Skin("default"));
		data.Skins.Add(data.DefaultSkin);
		int skins = r.VarInt();
		for (int i = 0; i < skins; i++)
		{
			Skin skin = new(r.Ref()!);
			int members = r.VarInt();
			for (int m = 0; m < members; m++)
				r.VarInt();
			Refuse(r, 3, "skin constraints");
			data.Skins.Add(ReadSkin(r, skin));
		}

		int events = r.VarInt();
		List<bool> eventAudio = [];
		for (int i = 0; i < events; i++)
		{
			r.Ref(); r.VarInt(); r.Float(); r.String();
			bool audio = r.String() != null;
			if (audio) { r.Float(); r.Float(); }
			eventAudio.Add(audio);
		}

		int animations = r.VarInt();
		for (int i = 0; i < animations; i++)
			data.Animations.Add(ReadAnimation(r, slots, eventAudio));
		return data;
	}

	private static void Refuse(Reader r, int sections, string what)
	{
		for (int i = 0; i < sections; i++)
			if (r.VarInt() != 0)
				throw new NotSupportedException($"Skeletons with {what} aren't supported.");
	}

	private static Skin ReadSkin(Reader r, Skin skin)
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
				if (r.Byte() != 0)
					throw new NotSupportedException("Only region attachments are supported.");
				skin.Attachments[(slot, key)] = new RegionAttachment(name)
				{
					Path = r.Ref() ?? name, Rotation = r.Float(), X = r.Float(), Y = r.Float(),
					ScaleX = r.Float(), ScaleY = r.Float(), Width = r.Float(), Height = r.Float(), Color = r.Color(),
				};
			}
		}
		return skin;
	}

	private static Animation ReadAnimation(Reader r, int slotCount, List<bool> eventAudio)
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
							if (type == 2) r.Int();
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
		Refuse(r, 4, "constraint or deform timelines");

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
		for (int i = 0; i < eventKeys; i++)
		{
			animation.Duration = MathF.Max(animation.Duration, r.Float());
			int index = r.VarInt();
			r.VarInt(); r.Float();
			if (r.Bool()) r.String();
			if (eventAudio[index]) { r.Float(); r.Float(); }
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

		public string? Ref()
		{
			int index = VarInt();
			return index == 0 ? null : Refs[index - 1];
		}
	}
}
