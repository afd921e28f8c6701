/*
 * Draws a Unity SpriteRenderer through rlgl immediate mode. Awake, or SetSprite when the sprite is
 * swapped later, caches the sprite's atlas rectangle, unit size, pivot, trim offset and world size
 * per pixel, then tries to build a triangle mesh from the sprite's vertex data. Awake also reads
 * flip, size, color, sorting and an optional outline from the first material. Render draws that
 * mesh when the scene enables sprite meshes and the mesh loaded; otherwise it draws a single
 * textured quad. Both paths flip Unity's y-up coordinates to y-down, and an outline is drawn as
 * eight offset copies beneath the sprite.
 */
using Nucleus.Common.Graphics;
using System.Numerics;
using AssetStudio;
using Raylib_cs;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;

namespace CloneDash.Compatibility.Unity;

public class SceneSpriteRenderer : SceneRenderer
{
	private ITexture? texture;
	/// <summary>
	/// Lets SetSprite skip reloading when the same sprite is set again.
	/// </summary>
	private AssetStudio.Sprite? currentSprite;

	// Atlas region in pixels
	private float texRectX, texRectY, texRectW, texRectH;
	/// <summary>
	/// Full texture size in pixels, the divisor that turns atlas pixels into 0..1 texture
	/// coordinates.
	/// </summary>
	private int atlasW, atlasH;

	// Unit size and pivot for positioning
	private float unitW, unitH;
	private float pivotX, pivotY;

	/// <summary>
	/// World units per atlas pixel, 1/ppu; the default matches the fallback of 100 pixels per unit.
	/// </summary>
	private float pixelSize = 0.01f;

	// Per-frame sprite state
	private bool flipX;
	private bool flipY;
	private Vector4 color;
	/// <summary>
	/// Stays white unless the material has an outline and also a _Color entry.
	/// </summary>
	private Vector4 materialColor = new(1, 1, 1, 1);

	// Tiled/sliced sizing (SpriteRenderer.size)
	public Vector2 Size { get; set; }

	// Keep only a centred vertical band of this height (0..1) of the sprite
	public float? VerticalClip { get; set; }
	private SpriteMaskInteraction MaskInteraction;
	/// <summary>
	/// Offset in pixels of the trimmed atlas rectangle inside the sprite's full rect.
	/// </summary>
	private float trimX, trimY;

	// Material-driven outline (_OutlineWidth / _OutlineColor)
	private bool outlined;
	private float outlineWidth;
	private Vector4 outlineColor;

	// Custom mesh from sprite vertex data
	private bool useMesh;
	/// <summary>
	/// Parallel per-vertex arrays: local positions in units, and texture coordinates already
	/// normalised and turned top-down.
	/// </summary>
	private float[]? mPosX, mPosY, mU, mV;
	private ushort[]? mIdx;

	public AssetStudio.SpriteRenderer UnitySpriteRenderer { get; }

	public SceneSpriteRenderer(AssetStudio.SpriteRenderer sr) { UnitySpriteRenderer = sr; }

	public bool HasTexture => texture != null;

	public Vector4 Color { get => color; set => color = value; }
	public int SpriteDrawMode => UnitySpriteRenderer.m_DrawMode;
	public bool FlipX { get => flipX; set => flipX = value; }
	public bool FlipY { get => flipY; set => flipY = value; }

	public override void Awake()
	{
		// Renderers with any mask interaction get no texture here, so they draw nothing unless
		// SetSprite later assigns one.
		if (UnitySpriteRenderer.m_MaskInteraction != SpriteMaskInteraction.None)
			return;

		AssetStudio.Sprite? sprite = UnitySpriteRenderer.GetSprite();
		if (sprite == null) return;

		AssetStudio.Texture2D? tex2d = sprite.m_RD.GetTexture();
		if (tex2d == null) return;

		currentSprite = sprite;
		// Assumes the owning scene is a UnitySimScene; otherwise this throws.
		texture = (Object.Scene as UnitySimScene)!.LoadTexture(tex2d);

		atlasW = texture.GetWidth();
		atlasH = texture.GetHeight();

		// Atlas pixel coordinates, as stored by Unity
		texRectX = sprite.m_RD.textureRect.x;
		texRectY = sprite.m_RD.textureRect.y;
		texRectW = sprite.m_RD.textureRect.width;
		texRectH = sprite.m_RD.textureRect.height;

		// Unit size from the sprite's own rect and PPU
		float ppu = sprite.m_PixelsToUnits;
		// Example: a 200x100 pixel sprite at 100 pixels per unit gives unitW 2, unitH 1 and
		// pixelSize 0.01.
		if (ppu <= 0) ppu = 100f;
		unitW = sprite.m_Rect.width / ppu;
		unitH = sprite.m_Rect.height / ppu;
		pivotX = sprite.m_Pivot.X;
		pivotY = sprite.m_Pivot.Y;

		pixelSize = 1f / ppu;
		trimX = sprite.m_RD.textureRectOffset.X;
		trimY = sprite.m_RD.textureRectOffset.Y;

		// Flip/size/color from SpriteRenderer
		flipX = UnitySpriteRenderer.m_FlipX;
		flipY = UnitySpriteRenderer.m_FlipY;
		Size = new Vector2(UnitySpriteRenderer.m_Size.X, UnitySpriteRenderer.m_Size.Y);
		ReadMaterial();

		AssetStudio.Color c = UnitySpriteRenderer.m_Color;
		color = new Vector4(c.R, c.G, c.B, c.A);

		SortingOrder   = UnitySpriteRenderer.m_SortingOrder;
		SortingLayerID = (int)UnitySpriteRenderer.m_SortingLayerID;
		MaskInteraction = UnitySpriteRenderer.m_MaskInteraction;
		// Runs last because TryLoadMesh needs atlasW and atlasH, set above, to normalise its
		// texture coordinates.
		useMesh = TryLoadMesh(sprite);
	}

	/// <summary>
	/// Reads x and y of channel 0 for each vertex, maps them into atlas pixels through uvTransform,
	/// and takes indices from the first submesh. Any inconsistency returns false, and Render then
	/// falls back to the quad.
	/// </summary>
	private bool TryLoadMesh(AssetStudio.Sprite sprite)
	{
		AssetStudio.SpriteRenderData rd = sprite.m_RD;
		AssetStudio.VertexData? vertData = rd.m_VertexData;
		if (vertData == null || vertData.m_VertexCount == 0) return false;
		if (vertData.m_DataSize == null || vertData.m_DataSize.Length == 0) return false;
		if (vertData.m_Channels == null || vertData.m_Channels.Count < 1) return false;
		if (vertData.m_Streams == null || vertData.m_Streams.Count == 0) return false;

		int n = (int)vertData.m_VertexCount;
		byte[] dataFull = vertData.m_DataSize;
		AssetStudio.ChannelInfo ch = vertData.m_Channels[0]; // Channel 0 = Vertex (Pos)

		// At least x and y components and a valid stream index are required.
		if (ch.dimension < 2 || (int)ch.stream >= vertData.m_Streams.Count) return false;

		var stream = vertData.m_Streams[ch.stream];
		int stride = (int)stream.stride;
		int baseOff = (int)stream.offset;
		if (stride <= 0) return false;
		int fmt = FmtSize(ch.format);

		// UV transform from the sprite render data
		float uvScaleX = rd.uvTransform.X;
		float uvScaleY = rd.uvTransform.Z;
		float uvOffX = rd.uvTransform.Y;
		float uvOffY = rd.uvTransform.W;

		mPosX = new float[n];
		mPosY = new float[n];
		mU = new float[n];
		mV = new float[n];

		for (int i = 0; i < n; i++)
		{
			// Example: stream offset 0, stride 12, channel offset 0, vertex 3 gives byte 36.
			int off = baseOff + i * stride + ch.offset;
			if (off + ch.dimension * fmt > dataFull.Length) return false;

			float pu = RdF(dataFull, off, ch.format);
			float pv = RdF(dataFull, off + fmt, ch.format);
			mPosX[i] = pu;
			mPosY[i] = pv;

			// Apply UV transform to atlas pixels; then normalize
			float au = uvScaleX * pu + uvOffX;  // pixel X in atlas
			float av = uvScaleY * pv + uvOffY;  // pixel Y in atlas (bottom-left)
			mU[i] = atlasW > 0 ? au / atlasW : 0f;
			mV[i] = atlasH > 0 ? 1f - av / atlasH : 0f;
		}

		// Index buffer
		if (rd.m_IndexBuffer != null && rd.m_IndexBuffer.Length >= 2)
		{
			int firstIdx = 0;
			int count = rd.m_IndexBuffer.Length / 2;
			if (rd.m_SubMeshes != null && rd.m_SubMeshes.Count > 0)
			{
				// Turns the submesh's starting byte into an index position.
				firstIdx = (int)(rd.m_SubMeshes[0].firstByte / 2);
				count = (int)rd.m_SubMeshes[0].indexCount;
			}
			int ibMax = rd.m_IndexBuffer.Length / 2;
			// Clamps a submesh range that runs past the buffer.
			if (firstIdx + count > ibMax) count = ibMax - firstIdx;
			if (count <= 0) return false;
			mIdx = new ushort[count];
			for (int i = 0; i < count; i++)
			{
				mIdx[i] = BitConverter.ToUInt16(rd.m_IndexBuffer, (firstIdx + i) * 2);
				// Any index past the vertex count rejects the whole mesh.
				if (mIdx[i] >= n) return false;
			}
		}
		else if (n == 4)
		{
			// Four vertices with no index buffer become two triangles sharing the 0–2 diagonal.
			mIdx = [0, 1, 2, 2, 3, 0];
		}
		else return false;

		return true;
	}

	/// <summary>
	/// The outline is enabled only by an _OutlineWidth float. Colors, including _Color, are read
	/// only in that case, and for duplicate keys the last one wins.
	/// </summary>
	private void ReadMaterial()
	{
		if (UnitySpriteRenderer.m_Materials == null || UnitySpriteRenderer.m_Materials.Count == 0) return;
		if (!UnitySpriteRenderer.m_Materials[0].TryGet(out AssetStudio.Material? mat)) return;
		AssetStudio.UnityPropertySheet props = mat.m_SavedProperties;
		foreach (KeyValuePair<string, float> kv in props.m_Floats)
			if (kv.Key == "_OutlineWidth") { outlined = true; outlineWidth = kv.Value; }
		if (!outlined) return;
		foreach (KeyValuePair<string, AssetStudio.Color> kv in props.m_Colors)
		{
			AssetStudio.Color c = kv.Value;
			if (kv.Key == "_OutlineColor") outlineColor = new Vector4(c.R, c.G, c.B, c.A);
			else if (kv.Key == "_Color") materialColor = new Vector4(c.R, c.G, c.B, c.A);
		}
	}

	/// <summary>
	/// Bytes per component for a vertex format code; unlisted codes count as 4.
	/// </summary>
	private static int FmtSize(int f) => f switch
	{
		0 => 4, 1 => 2, 2 => 1, 3 => 1, 4 => 2, 5 => 2,
		6 => 1, 7 => 1, 8 => 2, 9 => 2, 10 => 4, 11 => 4,
		_ => 4
	};

	/// <summary>
	/// Reads one component as a float. Unsigned normalised ints map to 0..1 and signed ones to
	/// -1..1, where the Max clamps the most negative value, for example -128/127, to -1. Unlisted
	/// codes are read as 32-bit floats.
	/// </summary>
	private static float RdF(byte[] d, int o, int f) => f switch
	{
		0 => BitConverter.ToSingle(d, o),
		1 => (float)BitConverter.ToHalf(d, o),
		2 => d[o] / 255f,
		3 => Math.Max((sbyte)d[o] / 127f, -1f),
		4 => BitConverter.ToUInt16(d, o) / 65535f,
		5 => Math.Max(BitConverter.ToInt16(d, o) / 32767f, -1f),
		_ => BitConverter.ToSingle(d, o)
	};

	/// <summary>
	/// Repeats Awake's per-sprite setup for a new sprite but keeps flip, color, material and
	/// sorting. It does nothing for the current sprite or for a sprite with no texture.
	/// </summary>
	public void SetSprite(AssetStudio.Sprite sprite, UnitySimScene scene)
	{
		if (sprite == currentSprite) return;
		AssetStudio.Texture2D? tex2d = sprite.m_RD.GetTexture();
		if (tex2d == null) return;

		currentSprite = sprite;
		texture = scene.LoadTexture(tex2d);

		atlasW = texture.GetWidth();
		atlasH = texture.GetHeight();

		texRectX = sprite.m_RD.textureRect.x;
		texRectY = sprite.m_RD.textureRect.y;
		texRectW = sprite.m_RD.textureRect.width;
		texRectH = sprite.m_RD.textureRect.height;

		float ppu = sprite.m_PixelsToUnits;
		if (ppu <= 0) ppu = 100f;
		unitW = sprite.m_Rect.width / ppu;
		unitH = sprite.m_Rect.height / ppu;
		pivotX = sprite.m_Pivot.X;
		pivotY = sprite.m_Pivot.Y;
		pixelSize = 1f / ppu;
		trimX = sprite.m_RD.textureRectOffset.X;
		trimY = sprite.m_RD.textureRectOffset.Y;

		// Reset per-sprite mesh data so it reloads for the new sprite
		mPosX = null; mPosY = null; mU = null; mV = null; mIdx = null;
		useMesh = TryLoadMesh(sprite);
	}

	public override void Render(UnitySimScene scene)
	{
		if (texture == null) return;
		if (!UnitySimScene.IsActiveInHierarchy(Object)) return;

		// The mesh path needs the scene switch, a successful load and an index buffer.
		if (scene.RenderSpriteMeshes && useMesh && mIdx != null)
		{
			RenderMesh();
			return;
		}
		RenderQuad();
	}

	private void RenderMesh()
	{
		Transform.GetWorldPosition(out float wx, out float wy, out _);
		Transform.GetWorldScale(out float sx, out float sy);
		float rotZ = Transform.GetWorldRotationZ();

		uint texId = texture!.GetTextureHandle();
		bool flipV = texture.HasPublicFlags(PublicTextureFlags.FlipY);

		// The final tint multiplies the renderer color, the material color and the object's color.
		Vector4 fcolor = color * materialColor * (Object as UnitySimObject)!.GetColor();

		if (outlined)
		{
			// Converts the outline width from atlas pixels to world units, scaled by |sx|; width
			// 2, pixelSize 0.01 and sx 1.5 give 0.03.
			float dist = outlineWidth * pixelSize * MathF.Abs(sx);
			Vector4 oc = outlineColor;
			oc.W *= fcolor.W;
			const int N = 8;
			for (int k = 0; k < N; k++)
			{
				// Eight directions 45° apart, the angle being k·π/4.
				float a = k * MathF.PI / (N / 2f);
				DrawMesh(wx + MathF.Cos(a) * dist, wy + MathF.Sin(a) * dist, sx, sy, rotZ, texId, flipV, oc);
			}
		}

		// The main copy is drawn last so it covers the outline copies.
		DrawMesh(wx, wy, sx, sy, rotZ, texId, flipV, fcolor);
	}

	private void DrawMesh(float wx, float wy, float sx, float sy, float rotDeg, uint texId, bool flipV, Vector4 fcolor)
	{
		// The angle is negated because y points down after the flip.
		float rotRad = -rotDeg * (MathF.PI / 180f);
		float cosR = MathF.Cos(rotRad);
		float sinR = MathF.Sin(rotRad);

		// Mirroring by flipX, flipY or a negative scale reverses triangle winding, so culling is
		// turned off to keep those triangles visible.
		Rlgl.DisableBackfaceCulling();

		Rlgl.SetTexture(texId);
		Rlgl.Begin(DrawMode.Triangles);
		Rlgl.Color4f(fcolor.X, fcolor.Y, fcolor.Z, fcolor.W);
		// A trailing incomplete triangle is ignored.
		for (int t = 0; t + 2 < mIdx!.Length; t += 3)
		{
			for (int j = 0; j < 3; j++)
			{
				int vi = mIdx[t + j];
				float lx = mPosX![vi] * sx;
				float ly = mPosY![vi] * sy;
				if (flipX) lx = -lx;
				if (flipY) ly = -ly;

				// Unity local (y-up) → raylib local (y-down)
				float bx = lx;
				float by = -ly;

				float v = mV![vi];
				if (flipV) v = 1f - v;

				Rlgl.TexCoord2f(mU![vi], v);
				// Rotates the local point around the object's position in y-down space.
				Rlgl.Vertex2f(wx + bx * cosR - by * sinR, -wy + bx * sinR + by * cosR);
			}
		}
		Rlgl.End();
		Rlgl.SetTexture(0);
	}

	private void RenderQuad()
	{
		if (texture == null || texRectW <= 0 || texRectH <= 0) return;
		if (!UnitySimScene.IsActiveInHierarchy(Object)) return;

		Transform.GetWorldPosition(out float wx, out float wy, out _);
		Transform.GetWorldScale(out float sx, out float sy);

		float w, h, offX, offY;
		// Mode 0 is a simple sprite; any other mode uses Size.
		if (SpriteDrawMode != 0)
		{
			// Tiled/Sliced sprites use the renderer's size around the pivot.
			w = Size.X * sx;
			h = Size.Y * sy;
			// Example: Size 2x1 with pivot (0.5, 0.5) puts the bottom-left corner at (-1, -0.5).
			offX = -pivotX * w;
			offY = -pivotY * h;
		}
		else
		{
			// Simple sprites use the actual trimmed atlas rectangle.
			w = texRectW * pixelSize * sx;
			h = texRectH * pixelSize * sy;

			// Bottom-left corner offset (+X right, +Y up)
			offX = (trimX * pixelSize - pivotX * unitW) * sx;
			offY = (trimY * pixelSize - pivotY * unitH) * sy;
		}

		// Apply sprite flipping by mirroring the quad around the transform origin.
		if (flipX) offX = -offX - w;
		if (flipY) offY = -offY - h;

		float localX = offX;
		// In y-down space the quad's top edge is the negated top of the y-up quad.
		float localY = -(offY + h);

		// Atlas rect is stored bottom-up; convert to top-down V
		float atlasTop = atlasH - texRectY - texRectH;
		float u0 = texRectX / atlasW;
		float v0 = atlasTop / atlasH;
		float u1 = (texRectX + texRectW) / atlasW;
		float v1 = (atlasTop + texRectH) / atlasH;
		if (VerticalClip is float clip)
		{
			// Keep only a centred vertical band of the atlas region and remap the
			// matching UVs and geometry.
			float atlasVTop0 = texRectY / atlasH;
			float atlasVBottom0 = (texRectY + texRectH) / atlasH;
			float bandMid = (atlasVTop0 + atlasVBottom0) / 2f;
			float bandHalf = (atlasVBottom0 - atlasVTop0) * clip / 2f;
			// The band bandMid±bandHalf, centred on the sprite, is intersected with the sprite's
			// V range. Example: clip 0.5 keeps the sprite's middle half.
			float clipTop0 = MathF.Max(atlasVTop0, bandMid - bandHalf);
			float clipBottom0 = MathF.Min(atlasVBottom0, bandMid + bandHalf);
			// An empty band, such as clip 0, draws nothing.
			if (clipBottom0 <= clipTop0) return;

			float keepT0 = (clipTop0 - atlasVTop0) / (atlasVBottom0 - atlasVTop0);
			float keepB0 = (clipBottom0 - atlasVTop0) / (atlasVBottom0 - atlasVTop0);
			localY += h * (1f - keepB0);
			h *= keepB0 - keepT0;
			v0 = 1f - clipBottom0;
			v1 = 1f - clipTop0;
		}
		// Half-texel inset so the quad never samples across the atlas margin into a neighbouring
		// sprite.
		float atlasInsetU = 0.5f / atlasW;
		float atlasInsetV = 0.5f / atlasH;
		u0 += atlasInsetU; u1 -= atlasInsetU;
		v0 += atlasInsetV; v1 -= atlasInsetV;

		if (texture.HasPublicFlags(PublicTextureFlags.FlipY))
		{
			// Textures flagged FlipY are stored vertically mirrored.
			(v0, v1) = (1f - v0, 1f - v1);
		}
		// Flipped axes swap their texcoords.
		if (flipX) (u0, u1) = (u1, u0);
		if (flipY) (v0, v1) = (v1, v0);

		// Used for both the outline copies and the main quad.
		float rotDeg = Transform.GetWorldRotationZ();

		uint texId = texture.GetTextureHandle();
		Vector4 fcolor = color * materialColor * (Object as UnitySimObject)!.GetColor();

		if (outlined)
		{
			float dist = outlineWidth * pixelSize * MathF.Abs(sx);
			Vector4 outlineCol = outlineColor;
			outlineCol.W *= fcolor.W;

			const int N = 8;
			for (int k = 0; k < N; k++)
			{
				float a = k * MathF.PI / (N / 2f);
				DrawQuad(wx + MathF.Cos(a) * dist, wy + MathF.Sin(a) * dist,
					localX, localY, w, h,
					u0, v0, u1, v1, rotDeg, texId, outlineCol);
			}
		}
		DrawQuad(wx, wy, localX, localY, w, h, u0, v0, u1, v1, rotDeg, texId, fcolor);
	}

	/// <summary>
	/// offX and offY place the quad's top-left corner relative to (wx, -wy) in y-down space.
	/// Rotations under 0.01° skip the trigonometry.
	/// </summary>
	private static void DrawQuad(float wx, float wy, float offX, float offY, float w, float h,
		float u0, float v0, float u1, float v1, float rotDeg, uint texId, Vector4 fcolor)
	{
		float sx = wx + offX;
		float sy = -wy + offY;

		if (MathF.Abs(rotDeg) > 0.01f)
		{
			float cx = wx, cy = -wy;
			float angle = -rotDeg * (MathF.PI / 180f);
			float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
			// Corners in the order top-left, bottom-left, bottom-right, top-right, matching the
			// texture coordinates passed with them.
			float p1x = offX,     p1y = offY;
			float p2x = offX,     p2y = offY + h;
			float p3x = offX + w, p3y = offY + h;
			float p4x = offX + w, p4y = offY;
			Rlgl.SetTexture(texId);
			Rlgl.Begin(DrawMode.Quads);
			Rlgl.Color4f(fcolor.X, fcolor.Y, fcolor.Z, fcolor.W);
			Rlgl.TexCoord2f(u0, v0); Rlgl.Vertex2f(cx + p1x * cos - p1y * sin, cy + p1x * sin + p1y * cos);
			Rlgl.TexCoord2f(u0, v1); Rlgl.Vertex2f(cx + p2x * cos - p2y * sin, cy + p2x * sin + p2y * cos);
			Rlgl.TexCoord2f(u1, v1); Rlgl.Vertex2f(cx + p3x * cos - p3y * sin, cy + p3x * sin + p3y * cos);
			Rlgl.TexCoord2f(u1, v0); Rlgl.Vertex2f(cx + p4x * cos - p4y * sin, cy + p4x * sin + p4y * cos);
			Rlgl.End();
			Rlgl.SetTexture(0);
			return;
		}

		Rlgl.SetTexture(texId);
		Rlgl.Begin(DrawMode.Quads);
		Rlgl.Color4f(fcolor.X, fcolor.Y, fcolor.Z, fcolor.W);
		Rlgl.TexCoord2f(u0, v0); Rlgl.Vertex2f(sx,     sy);
		Rlgl.TexCoord2f(u0, v1); Rlgl.Vertex2f(sx,     sy + h);
		Rlgl.TexCoord2f(u1, v1); Rlgl.Vertex2f(sx + w, sy + h);
		Rlgl.TexCoord2f(u1, v0); Rlgl.Vertex2f(sx + w, sy);
		Rlgl.End();
		Rlgl.SetTexture(0);
	}
}
