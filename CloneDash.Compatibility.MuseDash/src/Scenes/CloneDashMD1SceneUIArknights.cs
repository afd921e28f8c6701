/*
 * Uses the base scene HUD unchanged, and its constructor only passes its arguments through.
 */
namespace CloneDash.Scenes { 
    public class CloneDashMD1SceneUIArknights : MD1SceneUI
    {
        public CloneDashMD1SceneUIArknights(IMuseDash1SceneInstance scene, CloneDash.Common.Game.RhythmGameLevel game) : base(scene, game) { }

    }
}
