/*
 * A model's clipping while it is drawn: once a slot showing a clipping attachment is passed, the
 * slots after it, up to its end slot, draw only inside its polygon. The polygon is marked in the
 * stencil buffer (each triangle of a fan inverts it, so the inside is left odd) and later draws
 * pass where it is marked.
 */
using System.Runtime.InteropServices;
using Raylib_cs;

namespace Nucleus.ModelEditor;

public class EditorClipping
{
	private EditorClippingAttachment? active;

	/// <summary>Called after each slot in draw order is drawn, whether or not it was.</summary>
	public void NextSlot(EditorSlot slot)
	{
		if (active != null && active.EndSlot == slot)
			End();
		if (active == null && slot.Bone.IsActive && !slot.Hidden && slot.GetActiveAttachment() is EditorClippingAttachment { Hidden: false, ShapeEdges.Count: >= 3 } clipping)
			Begin(clipping);
	}

	private void Begin(EditorClippingAttachment clipping)
	{
		active = clipping;
		if (!EngineCore.WindowOpen) return;
		clipping.SetupWorldTransform();
		List<Vector2F> polygon = [.. clipping.ShapeEdges.Select(clipping.WorldOf)];
		Rlgl.DrawRenderBatchActive();
		glEnable(GL_STENCIL_TEST);
		glStencilMask(0xFF);
		glClear(GL_STENCIL_BUFFER_BIT);
		glColorMask(0, 0, 0, 0);
		glStencilFunc(GL_ALWAYS, 0, 1);
		glStencilOp(GL_KEEP, GL_KEEP, GL_INVERT);
		Rlgl.Begin(DrawMode.Triangles);
		for (int i = 1; i + 1 < polygon.Count; i++)
			foreach (Vector2F p in new[] { polygon[0], polygon[i], polygon[i + 1] })
				Rlgl.Vertex2f(p.X, p.Y);
		Rlgl.End();
		Rlgl.DrawRenderBatchActive();
		glColorMask(1, 1, 1, 1);
		glStencilFunc(GL_EQUAL, 1, 1);
		glStencilOp(GL_KEEP, GL_KEEP, GL_KEEP);
	}

	/// <summary>Stops clipping; called after the last slot.</summary>
	public void End()
	{
		if (active == null) return;
		active = null;
		if (!EngineCore.WindowOpen) return;
		Rlgl.DrawRenderBatchActive();
		glDisable(GL_STENCIL_TEST);
	}

	private const uint GL_STENCIL_TEST = 0x0B90, GL_STENCIL_BUFFER_BIT = 0x400, GL_ALWAYS = 0x0207, GL_EQUAL = 0x0202, GL_KEEP = 0x1E00, GL_INVERT = 0x150A;
	[DllImport("libGL.so.1")] private static extern void glEnable(uint cap);
	[DllImport("libGL.so.1")] private static extern void glDisable(uint cap);
	[DllImport("libGL.so.1")] private static extern void glClear(uint mask);
	[DllImport("libGL.so.1")] private static extern void glStencilMask(uint mask);
	[DllImport("libGL.so.1")] private static extern void glColorMask(byte r, byte g, byte b, byte a);
	[DllImport("libGL.so.1")] private static extern void glStencilFunc(uint func, int reference, uint mask);
	[DllImport("libGL.so.1")] private static extern void glStencilOp(uint fail, uint depthFail, uint pass);
}
