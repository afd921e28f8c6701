/*
 * Stand-in for the engine: a list view, a panel whose items stack from the top in child order, and
 * its item base.
 */
using Nucleus.Types;

namespace Nucleus.UI;

public class ListView : Panel
{
	public ListView(Element parent) : base(parent) => Clipping = true;

	public void SortChildren(Comparison<Element> comparison) => Children.Sort(comparison);
	/// <summary>Layout runs every frame here, so the new order shows at once.</summary>
	public void InvalidateChildren(bool layout, bool recursive) { }
}

public class ListViewItem : Panel
{
	public ListViewItem(ListView list) : base(list) => Dock = Dock.Top;
}
