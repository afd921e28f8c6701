/*
 * Stand-in for the engine: namespaces that the gamemode's files import but whose engine types they
 * don't use. Each needs one type to exist.
 */
namespace Nucleus.Common.Extensions { internal static class GameNamespaceMarker; }
namespace Nucleus.Logging { internal static class GameNamespaceMarker; }
