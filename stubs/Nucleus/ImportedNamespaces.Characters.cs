/*
 * Stand-in for the engine: namespaces that the character and elfin files import but whose engine
 * types they don't use. Each needs one type to exist.
 */
namespace Nucleus.InputDevices { internal static class CharactersNamespaceMarker; }
namespace Nucleus.Physics { internal static class CharactersNamespaceMarker; }
namespace Nucleus.Extensions { internal static class CharactersNamespaceMarker; }
namespace Nucleus.Models { internal static class CharactersNamespaceMarker; }
