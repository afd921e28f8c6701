/*
 * Stand-in for the engine: where the engine keeps its files (cfg, data store). The folder beside the
 * program unless Root is set.
 */
namespace Nucleus;

public static class EnginePaths
{
	public static string Root { get; set; } = AppContext.BaseDirectory;
}
