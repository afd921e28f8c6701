/*
 * An animation of one model: its timelines, applied together at a time, and which bone properties
 * and slot colours are keyed on separate timelines.
 */
using Newtonsoft.Json;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

public class EditorAnimation : IEditorType
{
	public string Name { get; set; } = "";
	public EditorModel Model { get; set; } = null!;
	public List<EditorTimeline> Timelines { get; set; } = [];
	public HashSet<EditorSlot> SeparatedColors { get; set; } = [];
	public Dictionary<KeyframeProperty, HashSet<EditorBone>> SeparatedProperties { get; set; } = [];

	[JsonIgnore] public bool Hovered { get; set; }
	[JsonIgnore] public bool Selected { get; set; }
	[JsonIgnore] public bool Hidden { get; set; }

	/// <summary>The time of the last key, in seconds.</summary>
	public double CalculateMaxTime() => Timelines.Count == 0 ? 0 : Timelines.Max(x => x.CalculateMaxTime());

	public void Apply(double time)
	{
		foreach (EditorTimeline timeline in Timelines)
			timeline.Apply(Model, time);
	}

	public string SingleName => "animation";
	public string PluralName => "animations";
	public string GetName() => Name;
	public EditorModel GetModel() => Model;
	public bool CanHide() => false;
	public bool CanRename() => true;
	public bool IsNameTaken(string name) => Model.Animations.Any(x => x != this && x.Name == name);
	public EditorResult Rename(string newName) => ModelEditor.Active.File.SetName(this, newName, () => Name, x => Name = x);
	public void BuildOperators(Panel buttons, PreUIDeterminations determinations) { }
}
