/*
 * Stand-in for the engine: namespaces that the project's files import but whose engine types
 * they don't use. Each needs one type to exist.
 */
namespace Nucleus.Collections { internal static class NamespaceMarker; }
namespace Nucleus.Common.Filesystem { internal static class NamespaceMarker; }
namespace Nucleus.Filesystem { internal static class NamespaceMarker; }
namespace Nucleus.Util.Buffers { internal static class NamespaceMarker; }
namespace Nucleus.Coroutine { internal static class NamespaceMarker; }
namespace Nucleus.Diagnostics { internal static class NamespaceMarker; }
namespace Nucleus.Interop { internal static class NamespaceMarker; }
namespace Nucleus.Common.Files { internal static class NamespaceMarker; }
namespace Nucleus.Extensions { internal static class NamespaceMarker; }
namespace Nucleus.Graphics { internal static class NamespaceMarker; }
namespace Nucleus.Input { internal static class NamespaceMarker; }
namespace Nucleus.UI.Groups { internal static class NamespaceMarker; }
namespace Nucleus.UI.Layout { internal static class NamespaceMarker; }
namespace Nucleus.UI.ScreenDrivers { internal static class NamespaceMarker; }
namespace Nucleus.UI.Windows { internal static class NamespaceMarker; }
namespace Nucleus.Common.Logging { internal static class NamespaceMarker; }
namespace Nucleus.Rendering.UI { internal static class NamespaceMarker; }
namespace Nucleus.Data { internal static class NamespaceMarker; }
namespace Nucleus.Core.Events { internal static class NamespaceMarker; }
