/*
 * Effect with no behaviour of its own, used as the background freeze event's target.
 */
using CloneDash.Common.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class BgFreezeScreenEffect : ScreenEffect
{ }
