/*
 * Whether a hit came before or after its note's perfect window.
 */
namespace CloneDash.Game;

public enum EarlyLate
{
	None,
	Early,
	Late,
}
