/*
 * An outliner entry that stands for a list of one kind of a model's objects (skins, animations),
 * whose operators create new ones.
 */
using Nucleus.UI;

namespace Nucleus.ModelEditor;

public class EditorList<T>(string single, string plural) : IEditorType
{
	public EditorModel Model { get; set; } = null!;

	public bool Hovered { get; set; }
	public bool Selected { get; set; }
	public bool Hidden { get; set; }

	public string SingleName => single;
	public string PluralName => plural;
	public string GetName() => char.ToUpperInvariant(plural[0]) + plural[1..];
	public EditorModel GetModel() => Model;
	public bool CanHide() => false;
	public bool CanRename() => false;
	public bool IsNameTaken(string name) => false;
	public EditorResult Rename(string newName) => EditorResult.NotApplicable;
	public virtual void BuildOperators(Panel buttons, PreUIDeterminations determinations) { }
}
