/*
 * Where an enemy comes on screen from; the value indexes the scene's enemy art (0 to 2).
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public enum EntityEnterDirection
{
	Normal,
	Up,
	Down,
}
