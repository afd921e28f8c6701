/*
 * Namespaces the editor's files use without importing them, and one they import that holds no
 * type yet.
 */
global using Nucleus.Common.Types;
global using Nucleus.Models;
global using Nucleus.Types;
global using Nucleus.UI;
global using Nucleus.Common;
global using Nucleus.Common.Input;

namespace Nucleus.ModelEditor.Files { internal static class NamespaceMarker; }
