/*
 * Stand-in for the engine: the font manager's table of font files by the hash of a font name
 * (a file name under a file-system path ID).
 */
namespace Nucleus.Core;

public record FontFile(string Name, string PathID);

public class FontManager
{
	public readonly Dictionary<ulong, FontFile> FontNameToFilepath = [];
}

public static partial class Graphics2D
{
	public static FontManager FontManager { get; } = new();
}
