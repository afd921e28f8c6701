/*
 * The dope sheet's two panels: the keys fill the view beside the names, the names fill the names
 * column.
 */
using Nucleus.UI;

namespace Nucleus.ModelEditor.UI;

public partial class DopesheetView
{
    private partial class KeysPanel
    {
        public KeysPanel(DopesheetView view) : base(view) => this.view = view;
    }

    private partial class NamesPanel
    {
        public NamesPanel(DopesheetView view, Panel parent) : base(parent) => this.view = view;
    }
}
