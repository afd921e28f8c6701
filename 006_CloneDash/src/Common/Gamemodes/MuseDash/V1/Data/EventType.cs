/*
 * The kinds of chart events a Muse Dash 1 chart holds; DashEvent.CreateFromType makes each one's
 * event.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public enum EventType
{
	BossAction,
	/// <summary>A boss action on a masher: the boss is mashed.</summary>
	BossMasher,
	BossHide,
	BossShow,
	AutoPlayOn,
	AutoPlayOff,
	NotesHide,
	NotesShow,
	BackgroundHide,
	BackgroundShow,
}
