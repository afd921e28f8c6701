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
namespace Nucleus.Models { internal static class NamespaceMarker; }
