/*
 * HUD types: combo grades with numeric values, a text-animation callback, indexable HUD properties
 * and combo-text animation states.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Game.Statistics;
using Microsoft.Extensions.DependencyInjection;
using System.Dynamic;

namespace CloneDash.Scenes;

public enum ComboGrade
{
    NotApplicable,
    Low = 5,
    Middle = 20,
    High = 50,
}

public delegate void RenderTextAnimationFn(TextImageRenderItem self, double curtime);

public enum MuseDash1HudProperty
{
    Active,
    Alpha,
    AnchorX,
    PivotX,
    ScaleX,
    ScaleY,
    Width,
    /// <summary>
    /// Count equals the number of properties before it (7), so it can size a per-property array.
    /// </summary>
    Count
}
public enum MuseDash1ComboTextState
{
    None,
    In,
    Out
}
