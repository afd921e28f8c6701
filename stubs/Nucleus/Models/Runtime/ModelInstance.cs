/*
 * Stand-in for the engine's model runtime: one posed copy of a model. Bones hold their local pose
 * and the world transform worked out from it (Y up); slots hold the attachment and colour they
 * show. Render draws the region attachments in draw order, placed at Position and scaled by Scale
 * with Y turned down for the screen.
 */
using Nucleus.Common.Types;
using Nucleus.Types;
using Raylib_cs;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.Models.Runtime;

public class Bone(BoneData data, Bone? parent)
{
	public readonly BoneData Data = data;
	public readonly Bone? Parent = parent;
	public float X, Y, Rotation, ScaleX, ScaleY, ShearX, ShearY;
	/// <summary>The world transform: a b / c d is the linear part, WorldX/WorldY the origin.</summary>
	public float A, B, C, D, WorldX, WorldY;

	public void SetToSetupPose()
	{
		(X, Y, Rotation, ScaleX, ScaleY, ShearX, ShearY) = (Data.X, Data.Y, Data.Rotation, Data.ScaleX, Data.ScaleY, Data.ShearX, Data.ShearY);
	}

	public void UpdateWorldTransform()
	{
		float rx = (Rotation + ShearX) * MathF.PI / 180, ry = (Rotation + 90 + ShearY) * MathF.PI / 180;
		float la = MathF.Cos(rx) * ScaleX, lb = MathF.Cos(ry) * ScaleY, lc = MathF.Sin(rx) * ScaleX, ld = MathF.Sin(ry) * ScaleY;
		if (Parent is null)
		{
			(A, B, C, D, WorldX, WorldY) = (la, lb, lc, ld, X, Y);
			return;
		}
		Bone p = Parent;
		A = p.A * la + p.B * lc;
		B = p.A * lb + p.B * ld;
		C = p.C * la + p.D * lc;
		D = p.C * lb + p.D * ld;
		WorldX = p.A * X + p.B * Y + p.WorldX;
		WorldY = p.C * X + p.D * Y + p.WorldY;
	}

	public Vector2F LocalToWorld(float x, float y) => new(A * x + B * y + WorldX, C * x + D * y + WorldY);
}

public class Slot(SlotData data, Bone bone, ModelInstance model)
{
	public readonly SlotData Data = data;
	public readonly Bone Bone = bone;
	public Color Color = data.Color;
	public Attachment? Attachment { get; private set; }

	/// <summary>Looks the name up in the model's skin, then the default skin.</summary>
	public void SetAttachment(string? name)
		=> Attachment = model.Skin?.GetAttachment(Data.Index, name) ?? model.Data.DefaultSkin?.GetAttachment(Data.Index, name);

	public void SetToSetupPose()
	{
		Color = Data.Color;
		SetAttachment(Data.AttachmentName);
	}
}

public class ModelInstance
{
	public ModelData Data { get; }
	public Bone[] Bones { get; }
	public Slot[] Slots { get; }
	public Slot[] DrawOrder { get; }
	public Skin? Skin { get; set; }
	public Vector2F Position { get; set; }
	public Vector2F Scale { get; set; } = new(1);

	public ModelInstance(ModelData data)
	{
		Data = data;
		Bones = new Bone[data.BoneDatas.Count];
		foreach (BoneData bone in data.BoneDatas)
			Bones[bone.Index] = new(bone, bone.Parent is null ? null : Bones[bone.Parent.Index]);
		Slots = [.. data.SlotDatas.Select(slot => new Slot(slot, Bones[slot.Bone.Index], this))];
		DrawOrder = [.. Slots];
		SetToSetupPose();
	}

	public void SetToSetupPose()
	{
		foreach (Bone bone in Bones)
			bone.SetToSetupPose();
		foreach (Slot slot in Slots)
			slot.SetToSetupPose();
		Slots.CopyTo(DrawOrder, 0);
		UpdateWorldTransform();
	}

	/// <summary>Parents come before their children in the bone list, so one pass suffices.</summary>
	public void UpdateWorldTransform()
	{
		foreach (Bone bone in Bones)
			bone.UpdateWorldTransform();
	}

	/// <summary>With blend, the colour on top of the Model4System blend stack tints the model.</summary>
	public void Render(bool blend)
	{
		Color tint = blend ? Model4System.RenderBlend : Color.White;
		foreach (Slot slot in DrawOrder)
		{
			if (slot.Attachment is not RegionAttachment region)
				continue;
			Span<Vector2F> corners = stackalloc Vector2F[4];
			float cos = MathF.Cos(region.Rotation * MathF.PI / 180), sin = MathF.Sin(region.Rotation * MathF.PI / 180);
			float hw = region.Width / 2 * region.ScaleX, hh = region.Height / 2 * region.ScaleY;
			ReadOnlySpan<(float X, float Y)> unit = [(-1, 1), (-1, -1), (1, -1), (1, 1)];
			for (int i = 0; i < 4; i++)
			{
				float lx = unit[i].X * hw, ly = unit[i].Y * hh;
				Vector2F world = slot.Bone.LocalToWorld(region.X + lx * cos - ly * sin, region.Y + lx * sin + ly * cos);
				corners[i] = Position + new Vector2F(world.X * Scale.X, -world.Y * Scale.Y);
			}
			Color c = Multiply(Multiply(tint, slot.Color), region.Color);
			uint texture = region.Texture is { } t && t.IsValid() ? t.GetTextureHandle() : Rlgl.GetTextureIdDefault();
			Rlgl.SetTexture(texture);
			Rlgl.Begin(DrawMode.Quads);
			Rlgl.Color4ub(c.R, c.G, c.B, c.A);
			ReadOnlySpan<(float U, float V)> uv = [(0, 0), (0, 1), (1, 1), (1, 0)];
			for (int i = 0; i < 4; i++)
			{
				Rlgl.TexCoord2f(uv[i].U, uv[i].V);
				Rlgl.Vertex2f(corners[i].X, corners[i].Y);
			}
			Rlgl.End();
			Rlgl.SetTexture(0);
		}
	}

	private static Color Multiply(Color a, Color b) => new(a.R * b.R / 255, a.G * b.G / 255, a.B * b.B / 255, a.A * b.A / 255);
}
