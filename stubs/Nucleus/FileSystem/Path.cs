/*
 * Stand-in for the engine: the engine's path helpers; the callers only name the type.
 */
namespace Nucleus.FileSystem;

public static class Path;
