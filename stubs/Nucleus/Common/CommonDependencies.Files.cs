/*
 * Stand-in for the engine: the shared file system.
 */
namespace Nucleus.Common;

public static partial class CommonDependencies
{
	public static readonly Nucleus.Files.FileSystem filesystem = new();
}
