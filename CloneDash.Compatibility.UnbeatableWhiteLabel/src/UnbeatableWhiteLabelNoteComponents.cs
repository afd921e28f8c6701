/*
 * Bundles the timing, judging, rule, player and scroll services every note is built with.
 */
using CloneDash.Common.Game;
using CloneDash.Game;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public sealed record UnbeatableWhiteLabelNoteComponents(
	Conductor Conductor,
	UnbeatableWhiteLabelJudgeComponent Judge,
	INoteRules<UnbeatableWhiteLabelNote> NoteRules,
	UnbeatableWhiteLabelPlayerComponent Player,
	ScrollComponent Scroll
);
