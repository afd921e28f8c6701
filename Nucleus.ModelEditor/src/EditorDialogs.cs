/*
 * Small modal windows: ask for a line of text, or show a message to confirm.
 */
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

public static class EditorDialogs
{
	/// <summary>
	/// Parents the window on the level's root panel, which must exist, centres it and puts the
	/// message label on top.
	/// </summary>
	private static Window Open(string title, string text, float height)
	{
		var window = new Window(EngineCore.Level!.RootPanel) { Title = title, Size = new(460, height) };
		window.Center();
		new Label(window, text) { Dock = Dock.Top, Size = new(0, 36) };
		return window;
	}

	/// <summary>Asks for a line of text; OK or Enter hands it on (an empty one too, unless <paramref name="requireText"/>).</summary>
	public static Window TextInput(string title, string text, string initial, bool requireText, Action<string> result)
	{
		Window window = Open(title, text, 160);
		var box = new Textbox(window) { Dock = Dock.Top, Size = new(0, 30), Text = initial };
		// Focused so that typing goes straight into the box.
		box.RequestFocus();
		var buttons = new Panel(window) { Dock = Dock.Bottom, Size = new(0, 32) };
		// OK and Enter share this path. The window is removed before the callback runs, so the
		// callback can open another dialog.
		void Accept()
		{
			// The blank check ignores whitespace, but the text is passed on untrimmed.
			if (requireText && string.IsNullOrWhiteSpace(box.Text)) return;
			window.Remove();
			result(box.Text);
		}
		// Cancel only closes the window; the callback is never called.
		new Button(buttons, "Cancel") { Dock = Dock.Right, Size = new(100, 0) }.OnButtonClick += (_, _) => window.Remove();
		new Button(buttons, "OK") { Dock = Dock.Right, Size = new(100, 0) }.OnButtonClick += (_, _) => Accept();
		box.OnUserPressedEnter += (_, _, _) => Accept();
		return window;
	}

	public static Window ConfirmAction(string title, string? text, bool useCancel, Action? onConfirm = null)
	{
		Window window = Open(title, text ?? "", 130);
		var buttons = new Panel(window) { Dock = Dock.Bottom, Size = new(0, 32) };
		// Without useCancel the OK button is the only way to close the dialog.
		if (useCancel)
			new Button(buttons, "Cancel") { Dock = Dock.Right, Size = new(100, 0) }.OnButtonClick += (_, _) => window.Remove();
		new Button(buttons, "OK") { Dock = Dock.Right, Size = new(100, 0) }.OnButtonClick += (_, _) =>
		{
			window.Remove();
			onConfirm?.Invoke();
		};
		return window;
	}
}
