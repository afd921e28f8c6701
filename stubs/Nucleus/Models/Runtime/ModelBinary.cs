/*
 * Stand-in for the engine's model writers: ModelBinary writes a ModelData in the binary skeleton
 * layout that ModelBinaryReader reads (bones, slots, skins of region attachments, animations with
 * bone, slot and draw order timelines); ModelRefJSON writes the same data as JSON, each shared
 * object once and referred to after.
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
}

public class ModelRefJSON : ModelWriter
{
	public override void SaveModelToFile(string path, ModelData data)
		=> File.WriteAllText(path, JsonConvert.SerializeObject(data, new JsonSerializerSettings
		{
			Formatting = Formatting.Indented,
			PreserveReferencesHandling = PreserveReferencesHandling.Objects,
		}));
}

public class ModelBinary : ModelWriter
{
	public override void SaveModelToFile(string path, ModelData data) => File.WriteAllBytes(path, Write(data));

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
		body.Zeros(3);

		Skin defaultSkin = data.DefaultSkin ?? new("default");
		WriteSkin(body, defaultSkin);
		List<Skin> skins = data.Skins.Where(x => x != defaultSkin).ToList();
		body.VarInt(skins.Count);
		foreach (Skin skin in skins)
		{
			body.Ref(skin.Name);
			body.Zeros(4);
			WriteSkin(body, skin);
		}
		body.VarInt(0);

		body.VarInt(data.Animations.Count);
		foreach (Animation animation in data.Animations)
			WriteAnimation(body, animation);

		Writer head = new();
		head.String(null); head.String(null);
		head.Zeros(16);
		head.Byte(0);
		head.VarInt(body.Refs.Count);
		foreach (string text in body.Refs)
			head.String(text);
		return [.. head.Bytes, .. body.Bytes];
	}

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
				if (attachment is not RegionAttachment region)
					throw new NotSupportedException("Only region attachments are supported.");
				w.Ref(key.Name);
				w.Ref(region.Name == key.Name ? null : region.Name);
				w.Byte(0);
				w.Ref(region.Path == region.Name ? null : region.Path);
				foreach (float f in new[] { region.Rotation, region.X, region.Y, region.ScaleX, region.ScaleY, region.Width, region.Height })
					w.Float(f);
				w.Color(region.Color);
			}
		}
	}

	private static void WriteAnimation(Writer w, Animation animation)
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
				w.Byte(timeline is AttachmentTimeline ? (byte)0 : (byte)1);
				w.VarInt(timeline.Times.Length);
				for (int f = 0; f < timeline.Times.Length; f++)
				{
					w.Float(timeline.Times[f]);
					if (timeline is AttachmentTimeline attachments)
						w.Ref(attachments.Names[f]);
					else
					{
						w.Color(((SlotColorTimeline)timeline).Colors[f]);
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
		w.Zeros(4);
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
		w.VarInt(0);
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
