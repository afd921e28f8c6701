/*
 * Stand-in for the engine: something that can tell whether it is usable.
 */
namespace Nucleus;

public interface IValidatable
{
	bool IsValid();

	public static bool IsValid<T>(ref T? item) where T : IValidatable => item != null && item.IsValid();
}
