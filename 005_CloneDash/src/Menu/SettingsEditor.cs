/*
 * The settings panel: one row per archived ConVar (the settings kept between runs), with its
 * value. A setting that holds 0 or 1 toggles when its value is clicked.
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
			Button value = new(row) { Dock = Dock.Fill, Text = convar.GetString().ToString() };
			value.OnButtonClick += (_, _) => {
				if (convar.GetString() is "0" or "1")
					convar.SetValue(convar.GetBool() ? 0 : 1);
				value.Text = convar.GetString().ToString();
			};
		}
	}
}
