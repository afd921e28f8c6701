/*
 * The loading screen shown while a level loads: the art of an interlude from the interlude store,
 * picked at random, under the loading texts. Loading runs on the main thread, so each Spin draws
 * one frame of it, keeping the window alive; SpinUntilComplete spins until a task finishes.
 */
using CloneDash.Common.Interludes;

using Nucleus;
using Nucleus.Common.Graphics;

using Raylib_cs;

namespace CloneDash;

public static class Interlude
{
	private static string? title;
	private static string? subtitle;
	private static ITexture? art;

	public static bool Active { get; private set; }

	public static void Begin(string title)
	{
		Interlude.title = title;
		subtitle = null;
		Active = true;
		IInterludeDescriptor[] interludes = [.. InterludeMod.Instance.GetAllDescriptors()];
		if (interludes.Length > 0 && interludes[Random.Shared.Next(interludes.Length)] is { } interlude && interlude.LoadImage() is { } image)
			art = interlude.CreateTexture(image);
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
		if (art is Nucleus.Common.Graphics.Texture { Handle: var handle } && art.IsValid())
			Raylib.DrawTexturePro(handle, new(0, 0, handle.Width, handle.Height), new(0, 0, Raylib.GetScreenWidth(), h), System.Numerics.Vector2.Zero, 0, Raylib_cs.Color.White);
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

	public static void End()
	{
		Active = false;
		art?.Dispose();
		art = null;
	}
}
