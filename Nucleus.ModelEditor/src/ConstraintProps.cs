using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

/// <summary>Row-building helpers shared by the constraint property panels.</summary>
internal static class ConstraintProps
{
	/// <summary>
	/// Shared across every checkbox bound through FollowCheck, so a programmatic set on one box
	/// suppresses write-back only while that set runs; the UI thread is the only caller shown.
	/// </summary>
	private static bool syncing;

	/// <summary>A numeric slider in <paramref name="row"/> showing <paramref name="value"/> with <paramref name="digits"/> decimals.</summary>
	public static NumSlider Slider(Panel row, float value, int digits)
	{
		NumSlider slider = PropertiesPanel.AddNumSlider(row, value);
		slider.Digits = digits;
		slider.SetValueNoUpdate(value);
		return slider;
	}

	/// <summary>Keeps <paramref name="slider"/> reading <paramref name="get"/>, skipping updates while the
	/// user is typing into or holding it.</summary>
	public static void Follow(NumSlider slider, Func<float> get)
	{
		// Runs every frame, so a property changed elsewhere (undo, animation) shows up without
		// rebuilding the panel.
		slider.Thinking += _ =>
		{
			// Overwriting while focused or dragged would fight the user's edit mid-gesture.
			if (slider.IsKeyboardFocused() || slider.IsDepressed())
				return;

			// Rounding to the slider's own precision stops a tiny float drift from rewriting the
			// value every frame.
			double now = Math.Round(get() * 1.0, slider.Digits);
			if (now != slider.Value)
				slider.SetValueNoUpdate(now);
		};
	}

	/// <summary>A 0-100% slider bound to a 0-1 property.</summary>
	public static NumSlider Percent(Panel row, Func<float> get, Action<float> set)
	{
		// The slider works in percent: a stored 0.25 shows as 25.0%, and a pick of 25 writes back
		// 0.25.
		NumSlider slider = Slider(row, get() * 100f, 1);
		slider.MinimumValue = 0;
		slider.MaximumValue = 100;
		slider.Suffix = "%";
		// Set again after the limits are in place, so the shown value is the current one.
		slider.SetValueNoUpdate(get() * 100f);

		Follow(slider, () => get() * 100f);
		// Divides in double before narrowing, so 33.3% writes 0.333f.
		slider.OnValueChanged += (_, _, v) => set((float)(v / 100.0));
		return slider;
	}

	/// <summary>A numeric slider bound to a property, with a prefix and suffix.</summary>
	public static NumSlider Offset(Panel row, string prefix, string suffix, Func<float> get, Action<float> set)
	{
		NumSlider slider = Slider(row, get(), 2);
		slider.Prefix = prefix;
		slider.Suffix = suffix;
		slider.SetValueNoUpdate(get());

		Follow(slider, get);
		slider.OnValueChanged += (_, _, v) => set((float)v);
		return slider;
	}

	/// <summary>A single-line text box committing on Enter.</summary>
	public static Textbox Text(Panel row, string value, Action<string> changed)
	{
		Textbox box = new(PropertiesPanel.AddInternalPropPanel(row))
		{
			Dock = Dock.Fill,
			BorderSize = 0
		};
		// A null value shows as an empty box instead of failing.
		box.Text = value ?? "";
		box.SetTextAlignment(Nucleus.Types.Anchor.MiddleLeft);
		// Only Enter commits; typing alone never writes the property.
		box.OnUserPressedEnter += (_, _, now) => changed(now);
		return box;
	}

	/// <summary>A dropdown of <paramref name="options"/>, calling <paramref name="changed"/> on a pick.</summary>
	public static void BoneCombo(Panel row, EditorBone? value, List<EditorBone> options, Action<EditorBone?> changed)
	{
		PropertiesPanel.AddComboBox<EditorBone>(
			row, value, options, b => b?.Name ?? "(none)", changed).Dock = Dock.Fill;
	}

	/// <summary>A button that selects <paramref name="bone"/> in the tree.</summary>
	public static void BoneButton(Panel row, EditorBone bone)
	{
		Button button = new(PropertiesPanel.AddInternalPropPanel(row))
		{
			Dock = Dock.Fill,
			DockMargin = RectangleF.TLRB(3),
			BorderSize = 0,
			Text = bone.Name.AsSpan(),
			TooltipText = "Select bone".AsSpan()
		};
		button.OnButtonClick += (_, _) => ModelEditor.Active.SelectObject(bone, cameraGoto: false);
	}

	/// <summary>A bone picker over <paramref name="bones"/> with click-to-select: a single bone is a
	/// select button, multiples a combo that selects on pick.</summary>
	public static void BoneList(Panel row, List<EditorBone> bones)
	{
		// One bone needs no picker; a button jumps straight to it.
		if (bones.Count == 1)
		{
			BoneButton(row, bones[0]);
			return;
		}

		// An empty list gives a combo opening on "(none)".
		PropertiesPanel.AddComboBox<EditorBone>(row, bones.FirstOrDefault(), bones,
			b => b == null ? "(none)" : $"{b.Name}  ({bones.Count} bones)",
			bone =>
			{
				// Picking "(none)" leaves the selection unchanged.
				if (bone != null)
					ModelEditor.Active.SelectObject(bone, cameraGoto: false);
			}).Dock = Dock.Fill;
	}

	/// <summary>Disables the row's mouse input while animation mode is on.</summary>
	public static void SetupOnly(Element row)
	{
		row.Thinking += _ => row.SetMouseInputEnabled(!ModelEditor.Active.AnimationMode);
	}

	/// <summary>Two-way state on a checkbox bound to a property that can change underneath it. A change
	/// firing inside a programmatic set is dropped rather than written back.</summary>
	public static void FollowCheck(Checkbox box, Func<bool> get, Action<bool> changed)
	{
		// Drops the event raised by the Thinking handler's own set, so syncing from the model
		// never writes back into it.
		box.OnCheckedChanged += checkbox =>
		{
			if (!syncing)
				changed(checkbox.Checked);
		};
		box.Thinking += _ =>
		{
			bool now = get();
			if (box.Checked == now)
				return;

			// The flag must wrap the assignment, since setting Checked raises OnCheckedChanged
			// synchronously.
			syncing = true;
			box.Checked = now;
			syncing = false;
		};
	}
}
