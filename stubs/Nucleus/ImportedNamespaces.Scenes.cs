/*
 * Stand-in for the engine: namespaces that the scene files import but whose engine types they
 * don't use. Each needs one type to exist.
 */
namespace Nucleus.Scenes.SceneElements { internal static class NamespaceMarker; }
namespace Nucleus.UI.Utility { internal static class NamespaceMarker; }
namespace Nucleus.Enums { internal static class NamespaceMarker; }
namespace Nucleus.Helper { internal static class NamespaceMarker; }
namespace Nucleus.Common.Types.Abstractions { internal static class NamespaceMarker; }
namespace Nucleus.Compatibility.AssetStudio { internal static class NamespaceMarker; }
namespace Nucleus.Maths.Font { internal static class NamespaceMarker; }
