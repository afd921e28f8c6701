/*
 * Stand-in for the engine: its debugging helpers, which a file names but doesn't use.
 */
namespace Nucleus;

public static class Debug;
