/*
 * Namespaces the editor's files use without importing them.
 */
global using Nucleus.Common.Types;
global using Nucleus.Models;
global using Nucleus.Types;
global using Nucleus.UI;
global using Nucleus.Common;
global using Nucleus.Common.Input;
