/*
 * Shows one modal window for editing atlas packing options, working on a clone of the caller's
 * AtlasPackSettings so that only OK writes the edits back. Show builds the window, lays controls
 * out in two form columns, and binds each control to a field of the clone through helpers for
 * checkbox pairs, integer sliders and enum dropdowns. The static Open property blocks a second
 * window, is cleared on removal, and lets Defaults close and rebuild the dialog.
 */
using Nucleus.Common.Graphics;
using Nucleus.Common.Types;
using Nucleus.Models;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;
using System;
using System.Reflection;

namespace Nucleus.ModelEditor.UI;

/// <summary>Advanced pack settings for the atlas export — a copy of <see cref="AtlasPackSettings"/> is edited and committed on OK.</summary>
public static class PackSettingsDialog
{
	private const float ROW_HEIGHT = 32f;
	private const float GAP = 4f;
	private const float BAR_HEIGHT = 48f;

	public static Window? Open { get; private set; }

	public static void Show(AtlasPackSettings target, Action? closed = null)
	{
		// A second call while a window is open does nothing, and its closed callback is never run.
		if (Open != null) return;

		var settings = target.Clone();
		var win = Open = new Window(EngineCore.Level.RootPanel);
		win.Title = "Pack settings";
		win.HideNonCloseButtons();
		win.Resizable = false;
		// Height is the title bar plus three rows, 360 for the form content, the button bar and a
		// 12 margin; with a 24 high title bar that is 24 + 96 + 360 + 48 + 12 = 540.
		win.Size = new Vector2F(900f, win.Titlebar.Size.H + ROW_HEIGHT * 3f + 360f + BAR_HEIGHT + 12f);
		win.Center();
		win.MakePopup();

		bool reopening = false;
		// Clears Open on every removal; closed runs after OK, Cancel or closing the window, but is
		// held back while Defaults rebuilds it, so the caller sees one close for the whole
		// session.
		win.Removed += _ =>
		{
			Open = null;
			if (!reopening) closed?.Invoke();
		};

		var buttons = ExportDialog.ButtonBar(win);

		// Two independent columns — regions on the left, pages on the right.
		var columns = ToolRows.NewFlex(win);
		columns.DockMargin = RectangleF.TLRB(0f, 8f, 8f, 4f);

		var left = new Form(columns) { RowGap = 4f };
		var right = new Form(columns) { RowGap = 4f };
		ToolRows.SpaceCells(columns);
		left.DockMargin = RectangleF.TLRB(0f, 0f, 8f, 0f);
		right.DockMargin = RectangleF.TLRB(0f, 8f, 0f, 0f);

		left.AddSection("Regions");
		Pair(left, "Strip whitespace", "X", () => settings.StripWhitespaceX, v => settings.StripWhitespaceX = v, "Y", () => settings.StripWhitespaceY, v => settings.StripWhitespaceY = v);
		ExportDialog.Check(left, "Rotation", () => settings.Rotation, v => settings.Rotation = v);
		ExportDialog.Check(left, "Alias", () => settings.Alias, v => settings.Alias = v);
		ExportDialog.Check(left, "Ignore blank images", () => settings.IgnoreBlankImages, v => settings.IgnoreBlankImages = v);
		Slider(left, "Alpha threshold", () => settings.AlphaThreshold, v => settings.AlphaThreshold = v, 0, 255);

		left.AddSection("Region padding");
		Sliders(left, "Padding", () => settings.PaddingX, v => settings.PaddingX = v, () => settings.PaddingY, v => settings.PaddingY = v, 0, 64);
		ExportDialog.Check(left, "Edge padding", () => settings.EdgePadding, v => settings.EdgePadding = v);
		ExportDialog.Check(left, "Duplicate padding", () => settings.DuplicatePadding, v => settings.DuplicatePadding = v);

		left.AddSection("Output");
		ExportDialog.Check(left, "Premultiply alpha", () => settings.PremultiplyAlpha, v => settings.PremultiplyAlpha = v);
		ExportDialog.Check(left, "Bleed", () => settings.Bleed, v => settings.Bleed = v);

		right.AddSection("Pages");
		Sliders(right, "Min size", () => settings.MinWidth, v => settings.MinWidth = v, () => settings.MinHeight, v => settings.MinHeight = v, 1, 8192);
		Sliders(right, "Max size", () => settings.MaxWidth, v => settings.MaxWidth = v, () => settings.MaxHeight, v => settings.MaxHeight = v, 16, 8192);
		ExportDialog.Check(right, "Power of two", () => settings.PowerOfTwo, v => settings.PowerOfTwo = v);
		ExportDialog.Check(right, "Divisible by 4", () => settings.DivisibleBy4, v => settings.DivisibleBy4 = v);
		ExportDialog.Check(right, "Square", () => settings.Square, v => settings.Square = v);

		right.AddSection("Runtime");
		Dropdown(right, "Filter min", settings.FilterMin, v => settings.FilterMin = v);
		Dropdown(right, "Filter mag", settings.FilterMag, v => settings.FilterMag = v);
		Dropdown(right, "Wrap", settings.Wrap, v => settings.Wrap = v);

		right.AddSection("Options");
		ExportDialog.Check(right, "Fast", () => settings.Fast, v => settings.Fast = v);

		ToolRows.AddButton(buttons, "OK", () =>
		{
			Copy(settings, target);
			win.Remove();
		});
		ToolRows.AddButton(buttons, "Cancel", win.Remove);
		ToolRows.AddButton(buttons, "Defaults", () =>
		{
			Copy(new AtlasPackSettings(), target);
			reopening = true;
			win.Remove();
			Show(target, closed);
		});
		ToolRows.SpaceCells(buttons);
	}

	private static void Copy(AtlasPackSettings from, AtlasPackSettings to)
	{
		// Only public fields are copied; state held in properties or non-public fields stays as it
		// was in the destination.
		foreach (var field in typeof(AtlasPackSettings).GetFields())
			field.SetValue(to, field.GetValue(from));
	}

	private static void Pair(Form form, string label, string textA, Func<bool> getA, Action<bool> setA,
							 string textB, Func<bool> getB, Action<bool> setB)
	{
		var row = ToolRows.NewFlex(form.AddRow(label).Content);
		ExportDialog.CheckCell(row, textA, getA, setA);
		ExportDialog.CheckCell(row, textB, getB, setB);
		ToolRows.SpaceCells(row);
	}

	private static NumSlider NewSlider(Nucleus.UI.Element parent, int value, int min, int max, Action<int> set)
	{
		var slider = new NumSlider(parent) { MinimumValue = min, MaximumValue = max, Digits = 0, Value = value };
		// Values are rounded with Math.Round's default round-half-to-even, so 12.5 gives 12 and
		// 13.5 gives 14.
		slider.OnValueChanged += (_, _, v) => set((int)Math.Round(v));
		return slider;
	}

	private static void Slider(Form form, string label, Func<int> get, Action<int> set, int min, int max) =>
		form.Add<NumSlider>(label, r => NewSlider(r, get(), min, max, set));

	/// <summary>
	/// X and Y sliders share one label row and one range, such as 0 to 64 for padding or 16 to 8192
	/// for maximum page size.
	/// </summary>
	private static void Sliders(Form form, string label, Func<int> getX, Action<int> setX, Func<int> getY, Action<int> setY, int min, int max)
	{
		var row = ToolRows.NewFlex(form.AddRow(label).Content);
		NewSlider(row, getX(), min, max, setX);
		NewSlider(row, getY(), min, max, setY);
		ToolRows.SpaceCells(row);
	}

	/// <summary>
	/// FromEnum builds the dropdown for T starting at value, which is read once here; each new
	/// selection is passed to set.
	/// </summary>
	private static void Dropdown<T>(Form form, string label, T value, Action<T> set) where T : Enum =>
		form.Add<DropdownSelector<T>>(label,
			r => DropdownSelector<T>.FromEnum<T>(r, value)).OnSelectionChanged += (_, _, v) => set(v);
}
