/*
 * Effect with no behaviour of its own, used as the focus line event's target.
 */
using System.Numerics;
using CloneDash.Common.Game;
using Nucleus.ManagedMemory;
using Nucleus.Models;

namespace CloneDash.MD1_Compat.Game.Events;

public class FocusLinesScreenEffect : ScreenEffect
{ }
