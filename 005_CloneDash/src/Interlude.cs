/*
 * The loading screen shown while a level loads. Loading runs on the main thread, so each Spin
 * draws one frame of it, keeping the window alive; SpinUntilComplete spins until a task finishes.
 */
using Nucleus;

using Raylib_cs;

namespace CloneDash;

public static class Interlude
{
	private static string? title;
	private static string? subtitle;

	public static bool Active { get; private set; }

	public static void Begin(string title)
	{
		Interlude.title = title;
		subtitle = null;
		Active = true;
		Spin(null, null);
	}

	/// <summary>Draws a frame of the loading screen; a null text keeps the current one.</summary>
	public static void Spin(string? newTitle, string? newSubtitle)
	{
		title = newTitle ?? title;
		subtitle = newSubtitle ?? subtitle;
		if (!Active || !EngineCore.WindowOpen)
			return;
		Raylib.BeginDrawing();
		Raylib.ClearBackground(Raylib_cs.Color.Black);
		int h = Raylib.GetScreenHeight();
		Raylib.DrawText(title ?? "", 40, h - 110, 32, Raylib_cs.Color.White);
		Raylib.DrawText(subtitle ?? "", 40, h - 66, 20, Raylib_cs.Color.LightGray);
		Raylib.EndDrawing();
	}

	public static void SpinUntilComplete(Task task)
	{
		while (!task.IsCompleted)
		{
			Spin(null, null);
			task.Wait(16);
		}
	}

	public static void End() => Active = false;
}
