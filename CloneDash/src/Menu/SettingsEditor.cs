/*
 * The settings panel: one row per archived ConVar (the settings kept between runs), with its
 * value in a text box. Enter sets the ConVar to the typed value (a ranged ConVar clamps a number
 * and refuses other text), and the box shows the value it then holds.
 */
using Nucleus.Commands;
using Nucleus.UI;

namespace CloneDash.Menu;

public class SettingsEditor : Panel
{
	public SettingsEditor(Element parent) : base(parent)
	{
		foreach (ConCommandBase command in ConsoleSystem.GetAll())
		{
			if (command is not ConVar convar || (convar.Flags & FCvar.Archive) == 0)
				continue;
			Panel row = new(this) { Dock = Dock.Top, Size = new(0, 32), BorderSize = 0 };
			new Label(row) { Dock = Dock.Left, Size = new(260, 0), Text = convar.Name, DockMargin = Nucleus.Types.RectangleF.TLRB(0, 8, 0, 0) };
			Textbox value = new(row) { Dock = Dock.Fill, Text = convar.GetString().ToString() };
			value.OnUserPressedEnter += (box, _, typed) => {
				convar.SetValue(typed);
				box.Text = convar.GetString().ToString();
			};
		}
	}
}
