/*
 * Holds one named model event with integer, float, string and audio settings, keeps a parallel set
 * of pose values for animation, and builds the properties panel used to edit them. The setup
 * values are serialized with the model, while the Current fields are JSON-ignored and refilled
 * from setup by ResetToSetupPose. Every slider and text edit goes through Edit, which either
 * changes the setup value through the active file or, in animation mode, changes only the pose
 * value and reports a pose edit for the event keyframe property. Volume and balance rows are
 * hidden whenever no audio path is set.
 */
using Newtonsoft.Json;

using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace Nucleus.ModelEditor;

/// <summary>
/// Declared model event with integer, float, string and audio parameters.
/// Keyframed through the <c>event</c> property.
/// </summary>
public class EditorEvent : IEditorType, IModel4Nameable
{
	/// <summary>
	/// Owning model; IsNameTaken searches its Events list, so it must be assigned before names are
	/// checked.
	/// </summary>
	public EditorModel Model { get; set; } = null!;
	public string Name { get; set; } = "";
	public int Int { get; set; }
	public float Float { get; set; }
	public string? String { get; set; }
	public string? AudioPath { get; set; }
	public float Volume { get; set; } = 1;
	public float Balance { get; set; }
	[JsonIgnore] public bool Hovered { get; set; }
	[JsonIgnore] public bool Selected { get; set; }
	[JsonIgnore] public bool Hidden { get; set; }

	/// <summary>
	/// Pose values shown and edited while animating; Edit writes them in animation mode and
	/// ResetToSetupPose overwrites them from the setup values.
	/// </summary>
	[JsonIgnore] public int CurrentInt;
	[JsonIgnore] public float CurrentFloat;
	[JsonIgnore] public string? CurrentString;
	[JsonIgnore] public float CurrentVolume = 1;
	[JsonIgnore] public float CurrentBalance;

	public EditorModel GetModel() => Model;
	public string GetName() => Name;
	[JsonIgnore] public string SingleName => "event";
	[JsonIgnore] public string PluralName => "events";

	public void ResetToSetupPose()
	{
		CurrentInt = Int;
		CurrentFloat = Float;
		CurrentString = String;
		CurrentVolume = Volume;
		CurrentBalance = Balance;
	}

	public bool CanHide() => true;
	public bool CanDelete() => true;
	public bool CanRename() => true;
	public IEditorType? DeferTransformationsTo() => null;
	/// <summary>
	/// Skips this instance, so keeping the current name is never reported as taken.
	/// </summary>
	public bool IsNameTaken(string name) => Model.Events.Any(x => x != this && x.Name == name);
	public bool CanKeyframe() => true;
	/// <summary>
	/// All parameters are keyed together through the single event property; -1 marks that no array
	/// element is addressed.
	/// </summary>
	public bool GetKeyframeParameters(out IEditorType target, out KeyframeProperty property, out int arrayIndex)
	{
		target = this;
		property = KeyframeProperty.Event;
		arrayIndex = -1;
		return true;
	}

	/// <summary>
	/// Rename and removal go through the active editor's file rather than the Model property.
	/// </summary>
	public EditorResult Rename(string newName) => ModelEditor.Active.File.RenameEvent(this, newName);
	public EditorResult Remove() => ModelEditor.Active.File.RemoveEvent(this);

	public void BuildTopOperators(Panel props, PreUIDeterminations determinations)
	{
		PropertiesPanel.DeleteOperator(this, props, determinations);
		PropertiesPanel.RenameOperator(this, props, determinations);
	}

	public void BuildProperties(Panel props, PreUIDeterminations determinations)
	{
		EditorFile file = ModelEditor.Active.File;
		// Zero decimals keeps the slider on whole numbers, and the follow callback shows the pose
		// value while animating and the setup value otherwise.
		NumSlider intSlider = ConstraintProps.Slider(PropertiesPanel.NewRow(props, "Integer", "models/info.png"), Int, 0);
		ConstraintProps.Follow(intSlider, () => Animating() ? CurrentInt : Int);
		// Slider values are rounded, not truncated, before storing: 2.6 becomes 3 and -2.6 becomes
		// -3.
		intSlider.OnValueChanged += (s, o, v) => Edit("integer", (int)Math.Round(v), () => Int, x => Int = x, x => CurrentInt = x, file);
		NumSlider floatSlider = ConstraintProps.Slider(PropertiesPanel.NewRow(props, "Float", "models/info.png"), Float, 3);
		ConstraintProps.Follow(floatSlider, () => Animating() ? CurrentFloat : Float);
		floatSlider.OnValueChanged += (s, o, v) => Edit("float", (float)v, () => Float, x => Float = x, x => CurrentFloat = x, file);
		var stringRow = PropertiesPanel.NewRow(props, "String", "models/rename.png");
		Textbox stringBox = ConstraintProps.Text(stringRow, String, v => Edit("string", v, () => String, x => String = x, x => CurrentString = x, file));
		// Keep the text in sync with the animated value.
		stringBox.Thinking += _ =>
		{
			// Skipped while the box has keyboard focus so text being typed is not replaced every
			// tick; a null string shows as empty.
			if (!stringBox.IsKeyboardFocused())
			{
				stringBox.Text = (Animating() ? CurrentString : String) ?? "";
			}
		};
		var audioRow = PropertiesPanel.NewRow(props, "Audio", "models/event.png");
		PropertiesPanel.InnerRow volumeRow = PropertiesPanel.NewRow(props, "Volume", "models/info.png");
		NumSlider volumeSlider = ConstraintProps.Slider(volumeRow, Volume, 2);
		// Volume is limited to 0..1, and balance below to -1..1.
		volumeSlider.MinimumValue = 0;
		volumeSlider.MaximumValue = 1;
		ConstraintProps.Follow(volumeSlider, () => Animating() ? CurrentVolume : Volume);
		volumeSlider.OnValueChanged += (s, o, v) => Edit("volume", (float)v, () => Volume, x => Volume = x, x => CurrentVolume = x, file);
		PropertiesPanel.InnerRow balanceRow = PropertiesPanel.NewRow(props, "Balance", "models/info.png");
		NumSlider balanceSlider = ConstraintProps.Slider(balanceRow, Balance, 2);
		balanceSlider.MinimumValue = -1;
		balanceSlider.MaximumValue = 1;
		ConstraintProps.Follow(balanceSlider, () => Animating() ? CurrentBalance : Balance);
		balanceSlider.OnValueChanged += (s, o, v) => Edit("balance", (float)v, () => Balance, x => Balance = x, x => CurrentBalance = x, file);
		ConstraintProps.Text(audioRow, AudioPath, newPath =>
		{
			// An empty path is stored as null, so clearing the box removes the audio.
			file.SetProperty(this, "audio path", string.IsNullOrEmpty(newPath) ? null : newPath,
				() => AudioPath, x => AudioPath = x);
			// Re-run after each path change so the volume and balance rows appear or hide with the
			// new value.
			AudioRows(props, volumeRow, balanceRow);
		});
		// Sets the initial visibility when the panel is first built.
		AudioRows(props, volumeRow, balanceRow);
		ConstraintProps.SetupOnly(audioRow);
	}

	// volume/balance only apply with an audio path
	private void AudioRows(Panel props, PropertiesPanel.InnerRow volumeRow, PropertiesPanel.InnerRow balanceRow)
	{
		// Hides the parent of each row, not the row itself, then relayouts the panel so the space
		// closes up.
		bool hasAudio = !string.IsNullOrEmpty(AudioPath);
		volumeRow.GetParent().SetVisible(hasAudio);
		balanceRow.GetParent().SetVisible(hasAudio);
		props.InvalidateLayout();
	}

	/// <summary>Animation-key-routed parameter edit: fires a pose edit while animating.</summary>
	private void Edit<T>(string property, T value, Func<T> get, Action<T> set, Action<T> setPose, EditorFile file)
	{
		// Outside animation mode the setup value changes through the file, which receives the
		// getter and setter for the named property.
		if (!Animating())
		{
			file.SetProperty(this, property, value, get, set);
			return;
		}
		// In animation mode only the pose value changes; the setup value is untouched, and the
		// file is told the event keyframe property was edited.
		setPose(value);
		file.PoseEdited(this, KeyframeProperty.Event);
	}

	private static bool Animating() => ModelEditor.Active.AnimationMode;
}
