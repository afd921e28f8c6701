/*
 * Effect with no behaviour of its own, used as the note freeze event's target.
 */
using CloneDash.Common.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class NoteFreezeScreenEffect : ScreenEffect
{ }
