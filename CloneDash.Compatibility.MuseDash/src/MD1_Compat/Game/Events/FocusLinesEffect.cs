/*
 * Focus line event that casts its mode to sbyte and passes that number as the effect value.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class FocusLinesEffect(DashEventComponents components, FocusLineMode mode) : ScreenspaceEffectEvent<FocusLinesScreenEffect>(components, (sbyte)mode);
