/*
 * Stand-in for the engine: mouse clicks read from the X server's raw button events (XInput 2) on a
 * connection of our own. Raylib keeps only each button's state at a poll, so a click that is down
 * and up between two polls is lost there; the raw events still tell of it. Where there is no X11
 * (or no XInput 2), Open fails and the window's own button states are used.
 */
using System.Runtime.InteropServices;
using Nucleus.Common.Input;

namespace Nucleus;

internal static unsafe class X11RawClicks
{
	private const string X11 = "libX11.so.6", Xi = "libXi.so.6";
	private const int GenericEvent = 35, XI_RawButtonPress = 15, XIAllMasterDevices = 1;

	private static IntPtr display;
	private static int opcode;

	[StructLayout(LayoutKind.Sequential)]
	private struct XIEventMask { public int DeviceId; public int MaskLength; public byte* Mask; }

	[DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr name);
	[DllImport(X11)] private static extern int XQueryExtension(IntPtr display, string name, out int opcode, out int firstEvent, out int firstError);
	[DllImport(X11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
	[DllImport(X11)] private static extern int XFlush(IntPtr display);
	[DllImport(X11)] private static extern int XPending(IntPtr display);
	[DllImport(X11)] private static extern int XNextEvent(IntPtr display, byte* xevent);
	[DllImport(X11)] private static extern int XGetEventData(IntPtr display, byte* cookie);
	[DllImport(X11)] private static extern void XFreeEventData(IntPtr display, byte* cookie);
	[DllImport(Xi)] private static extern int XIQueryVersion(IntPtr display, ref int major, ref int minor);
	[DllImport(Xi)] private static extern int XISelectEvents(IntPtr display, IntPtr window, ref XIEventMask mask, int count);

	/// <summary>Asks for the raw button presses of every pointer; false where that can't be had.</summary>
	public static bool Open()
	{
		try
		{
			int major = 2, minor = 0;
			display = XOpenDisplay(IntPtr.Zero);
			if (display == IntPtr.Zero || XQueryExtension(display, "XInputExtension", out opcode, out _, out _) == 0 || XIQueryVersion(display, ref major, ref minor) != 0)
				return false;
			byte* bits = stackalloc byte[4];
			new Span<byte>(bits, 4).Clear();
			bits[XI_RawButtonPress >> 3] |= 1 << (XI_RawButtonPress & 7);
			XIEventMask mask = new() { DeviceId = XIAllMasterDevices, MaskLength = 4, Mask = bits };
			XISelectEvents(display, XDefaultRootWindow(display), ref mask, 1);
			XFlush(display);
			return true;
		}
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
		{
			return false;
		}
	}

	/// <summary>The buttons pressed since the last read, wherever the pointer was.</summary>
	public static IEnumerable<ButtonCode> Read()
	{
		List<ButtonCode> pressed = [];
		byte* xevent = stackalloc byte[192];
		while (XPending(display) > 0)
		{
			XNextEvent(display, xevent);
			// An XGenericEventCookie: type, then extension at 32, evtype at 36 and data at 48.
			if (*(int*)xevent != GenericEvent || *(int*)(xevent + 32) != opcode || XGetEventData(display, xevent) == 0)
				continue;
			// An XIRawEvent holds the button number in detail, at 56.
			if (*(int*)(xevent + 36) == XI_RawButtonPress)
				pressed.Add(*(int*)(*(byte**)(xevent + 48) + 56) switch
				{
					1 => ButtonCode.MouseLeft, 2 => ButtonCode.MouseMiddle, 3 => ButtonCode.MouseRight,
					8 => ButtonCode.Mouse4, 9 => ButtonCode.Mouse5, _ => ButtonCode.None,
				});
			XFreeEventData(display, xevent);
		}
		return pressed;
	}
}
