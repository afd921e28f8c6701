/*
 * Stand-in for the engine: an element of the UI tree that a level owns. Children think and paint
 * after their parent.
 */
using Nucleus.Engine;
using Nucleus.Types;

namespace Nucleus.UI;

public partial class Element
{
	protected readonly List<Element> Children = [];
	private Element? parent;

	public Level Level { get; internal set; } = null!;

	public Element(Element? parent)
	{
		if (parent != null)
			SetParent(parent);
	}

	public void SetParent(Element newParent)
	{
		parent?.Children.Remove(this);
		parent = newParent;
		newParent.Children.Add(this);
		Level = newParent.Level;
	}

	public Element? GetParent() => parent;

	/// <summary>The element that takes typed keys, if any.</summary>
	public Element? GetKeyboardFocusedElement() => null;

	public virtual void Think(FrameState frameState) { }
	public virtual void Paint() { }

	internal void ThinkRecursive(FrameState frameState)
	{
		Think(frameState);
		foreach (Element child in Children.ToArray())
			child.ThinkRecursive(frameState);
	}

	internal void PaintRecursive()
	{
		Paint();
		foreach (Element child in Children.ToArray())
			child.PaintRecursive();
	}
}
