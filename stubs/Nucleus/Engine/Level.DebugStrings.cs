/*
 * Stands in for the engine level's debug strings: named values a part reports each frame for a
 * debug overlay.
 */
namespace Nucleus.Engine;

public partial class Level
{
	public readonly Dictionary<string, string> DebugStrings = [];

	public void AddDebugString(string key, object? value) => DebugStrings[key] = value?.ToString() ?? "";
	public void AddDebugString(string key, ReadOnlySpan<char> value) => DebugStrings[key] = value.ToString();
}
