/*
 * Builds an onion-skinning options panel whose checkboxes, sliders and color selectors are each
 * wired by a getter and setter pair to the shared Ghosting.Settings object. Every control takes
 * its starting value from the settings when the view is built, and each user change is written
 * straight back to the settings, with no separate apply or cancel step. The Check and Slider
 * helpers hold the repeated wiring, so each constructor line names only a label, the property and,
 * for sliders, its range.
 */
using Nucleus.Common.Types;
using Nucleus.Models;
using Nucleus.Types;
using Nucleus.UI;
using System;

namespace Nucleus.ModelEditor.UI;

/// <summary>Onion skinning — preview the animation around the current frame.</summary>
public class GhostingView : View
{
	public override string Name => "Ghosting";

	/// <summary>
	/// Re-reads Ghosting.Settings on every access, so the lambdas below act on whatever settings
	/// object is current when a change happens, not one captured at construction.
	/// </summary>
	private static GhostSettings s => Ghosting.Settings;

	public GhostingView(Nucleus.UI.Element parent) : base(parent)
	{
		var column = new Panel(this) { Dock = Dock.Fill, DockPadding = RectangleF.TLRB(4f) };
		column.SetPaintBackgroundEnabled(false);
		column.SetPaintBorderEnabled(false);

		// ---- frames ---------------------------------------------------
		var frames = PropertiesPanel.NewRow(column, "Frames", "models/keyframe.png");
		Check(frames, "Before", () => s.FramesBefore, v => s.FramesBefore = v);
		Slider(frames, () => s.BeforeFrames, v => s.BeforeFrames = v, 0f, 60f);
		Check(frames, "After", () => s.FramesAfter, v => s.FramesAfter = v);
		Slider(frames, () => s.AfterFrames, v => s.AfterFrames = v, 0f, 60f);

		// Frame step takes 0.1 to 30 with one decimal, while the key step row below is limited to
		// 1 to 10.
		Slider(PropertiesPanel.NewRow(column, "Frame step"), () => s.FrameStep, v => s.FrameStep = v, 0.1f, 30f);

		// ---- key frames ----------------------------------------------
		var keys = PropertiesPanel.NewRow(column, "Key frames", "models/keyframe.png");
		Check(keys, "Before", () => s.KeysBefore, v => s.KeysBefore = v);
		Slider(keys, () => s.KeysBeforeFrames, v => s.KeysBeforeFrames = v, 0f, 60f);
		Check(keys, "After", () => s.KeysAfter, v => s.KeysAfter = v);
		Slider(keys, () => s.KeysAfterFrames, v => s.KeysAfterFrames = v, 0f, 60f);

		Slider(PropertiesPanel.NewRow(column, "Key step"), () => s.KeyStep, v => s.KeyStep = v, 1f, 10f);

		// ---- display -------------------------------------------------
		var display = PropertiesPanel.NewRow(column, "Display", "models/colorwheel.png");
		Check(display, "Current", () => s.Current, v => s.Current = v);
		PropertiesPanel.AddColorSelector(display, s.BeforeColor).OnColorChanged += (_, ref c) => s.BeforeColor = c;
		PropertiesPanel.AddColorSelector(display, s.AfterColor).OnColorChanged += (_, ref c) => s.AfterColor = c;

		// ---- options -------------------------------------------------
		var options = PropertiesPanel.NewRow(column, "Options", "models/info.png");
		Check(options, "Anchor", () => s.Anchor, v => s.Anchor = v);
		Check(options, "On top", () => s.OnTop, v => s.OnTop = v);
		Check(options, "Loop", () => s.Loop, v => s.Loop = v);

		var offset = PropertiesPanel.NewRow(column, "Offset", "models/translate.png");
		Slider(offset, () => s.OffsetX, v => s.OffsetX = v, -50f, 50f, "X ");
		Slider(offset, () => s.OffsetY, v => s.OffsetY = v, -50f, 50f, "Y ");

		var selection = PropertiesPanel.NewRow(column, "Selection", "models/bone.png");
		Check(selection, "Selected bones only", () => s.SelectedBones, v => s.SelectedBones = v);
	}

	/// <summary>
	/// The checkbox starts from get() and passes its new Checked state to set on each change.
	/// </summary>
	private static void Check(Panel row, string text, Func<bool> get, Action<bool> set) =>
		PropertiesPanel.AddLabeledCheckbox(row, text, get()).OnCheckedChanged += c => set(c.Checked);

	private static void Slider(Panel row, Func<float> get, Action<float> set, float min, float max, string prefix = "")
	{
		var slider = PropertiesPanel.AddNumSlider(row, get());
		slider.MinimumValue = min;
		slider.MaximumValue = max;
		slider.Digits = 1;
		slider.Prefix = prefix;
		// Re-applies the current value now that the range is set; the change handler is attached
		// only on the next line, so this setup never calls set.
		slider.SetValueNoUpdate(get());
		slider.OnValueChanged += (_, _, v) => set((float)v);
	}
}
