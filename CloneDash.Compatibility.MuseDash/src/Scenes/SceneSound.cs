/*
 * The sounds a Muse Dash 1 scene plays for the game's moments, registered as hitsound cues.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public enum SceneSound
{
	BeatmapStart,
	Fever,
	Unpause,
	FullCombo,
	Skill = FullCombo,
	GetHpBonus,
	GetScoreBonus,
	/// <summary>Enemies struck: the scene's hit sound of their number.</summary>
	Hit,
}
