/*
 * The editor's level: the one level the editor runs, holding the open file and its views.
 */
using Nucleus.Engine;

namespace Nucleus.ModelEditor;

public class ModelEditor : Level
{
}
