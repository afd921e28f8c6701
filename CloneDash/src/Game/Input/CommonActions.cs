/*
 * Registers the pause action as common/pause and binds Escape to it by default in the common set,
 * which BindInput always polls.
 */
using Nucleus;
using Nucleus.Common.Input;
namespace CloneDash.Game.Input;

/// <summary>
/// Input actions registered in the "common" set.
/// </summary>
[MarkForStaticConstruction]
public static class CommonActions
{
    /// <summary>
    /// Pause the level.
    /// </summary>
    public static readonly InputAction Pause;

    static CommonActions()
    {
        Pause = InputAction.Register("common/pause");
        Pause.BindDefault("common", ButtonCode.KEY_ESCAPE);
    }
}
