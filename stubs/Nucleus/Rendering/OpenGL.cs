/*
 * Stand-in for the engine: the few OpenGL state calls that stencil masking needs, called straight
 * from the system's GL library (Raylib's rlgl has no stencil calls). Used only while drawing.
 */
using System.Runtime.InteropServices;

namespace Nucleus.Rendering;

public static class OpenGL
{
	private const string Library = "libGL.so.1";

	public const int CULL_FACE = 0x0B44;
	public const int STENCIL_TEST = 0x0B90;
	public const int STENCIL_BUFFER_BIT = 0x0400;
	public const int KEEP = 0x1E00;
	public const int INCR = 0x1E02;
	public const int DECR = 0x1E03;
	public const int EQUAL = 0x0202;

	[DllImport(Library, EntryPoint = "glIsEnabled")] private static extern byte glIsEnabled(int cap);
	[DllImport(Library, EntryPoint = "glEnable")] public static extern void Enable(int cap);
	[DllImport(Library, EntryPoint = "glDisable")] public static extern void Disable(int cap);
	[DllImport(Library, EntryPoint = "glClear")] public static extern void Clear(int mask);
	[DllImport(Library, EntryPoint = "glStencilFunc")] public static extern void StencilFunc(int func, int reference, uint mask);
	[DllImport(Library, EntryPoint = "glStencilOp")] public static extern void StencilOp(int fail, int zfail, int zpass);
	[DllImport(Library, EntryPoint = "glColorMask")] private static extern void glColorMask(byte r, byte g, byte b, byte a);

	public static bool IsEnabled(int cap) => glIsEnabled(cap) != 0;

	public static void ColorMask(bool r, bool g, bool b, bool a) => glColorMask(B(r), B(g), B(b), B(a));

	private static byte B(bool value) => value ? (byte)1 : (byte)0;
}
