/*
 * Defines flashbang phases (start, high, end) and a screenspace effect event holding one phase.
 */
using System;
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public enum FlashbangParam : sbyte
{
    Start,
    High,
    End,
}

public class FlashbangEffect : ScreenspaceEffectEvent<FlashbangScreenEffect> 
{
    public readonly FlashbangParam Type;    

    /// <summary>The intensity the flash goes to: full at its height, none at its start and end.</summary>
    public FlashbangEffect(DashEventComponents components, FlashbangParam type) : base(components, type == FlashbangParam.High ? 1 : 0) => Type = type;
}
