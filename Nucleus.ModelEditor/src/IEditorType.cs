/*
 * What every editable object in the editor is: it can be hovered, selected, hidden, named, renamed
 * and removed, tells the properties panel what to build for it, and, where it has a transform,
 * reads and edits it. Objects without a transform keep the defaults, which do nothing.
 */
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

public interface IEditorType
{
	bool Hovered { get; set; }
	bool Selected { get; set; }
	bool Hidden { get; set; }

	string SingleName { get; }
	string PluralName { get; }
	string GetName();
	EditorModel GetModel();

	bool CanHide();
	bool CanRename();
	bool CanDelete() => false;
	bool CanKeyframe() => false;
	bool IsNameTaken(string name);

	EditorResult Rename(string newName);
	EditorResult Remove() => EditorResult.NotApplicable;

	/// <summary>The object that moves when this one is moved (itself for bones, the bone for slots).</summary>
	IEditorType? DeferTransformationsTo() => null;

	bool GetKeyframeParameters(out IEditorType target, out KeyframeProperty property, out int arrayIndex)
	{
		target = this;
		property = KeyframeProperty.None;
		arrayIndex = -1;
		return false;
	}

	void BuildTopOperators(Panel props, PreUIDeterminations determinations) { }
	void BuildOperators(Panel buttons, PreUIDeterminations determinations) { }
	void BuildProperties(Panel props, PreUIDeterminations determinations) { }

	bool CanTranslate() => false;
	bool CanRotate() => false;
	bool CanScale() => false;
	bool CanShear() => false;

	float GetTranslationX(UserTransformMode mode = UserTransformMode.LocalSpace) => 0;
	float GetTranslationY(UserTransformMode mode = UserTransformMode.LocalSpace) => 0;
	float GetRotation(UserTransformMode mode = UserTransformMode.LocalSpace) => 0;
	float GetScaleX() => 1;
	float GetScaleY() => 1;
	float GetShearX() => 0;
	float GetShearY() => 0;
	float GetWorldRotation() => 0;
	/// <summary>The rotation as drawn: the grid's Y axis points up, the screen's down.</summary>
	float GetScreenRotation() => -GetWorldRotation();
	Vector2F GetWorldPosition() => Vector2F.Zero;

	void EditTranslationX(float value, UserTransformMode mode = UserTransformMode.LocalSpace) { }
	void EditTranslationY(float value, UserTransformMode mode = UserTransformMode.LocalSpace) { }
	void EditRotation(float value, bool localTo = true) { }
	void EditScaleX(float value) { }
	void EditScaleY(float value) { }
	void EditShearX(float value) { }
	void EditShearY(float value) { }
}
