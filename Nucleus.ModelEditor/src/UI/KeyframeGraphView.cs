/*
 * Declares a view that adds nothing beyond its parent constructor and the name "Graph".
 */
using Nucleus.UI;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.Common.Types;
using Nucleus.Common.Input;

namespace Nucleus.ModelEditor.UI;

public class KeyframeGraphView : View
{
    public KeyframeGraphView( Element parent ) : base( parent ) { }
    public override string Name => "Graph";
}
