/*
 * Factory callback that builds a scene UI from a scene instance and a level.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;

namespace CloneDash.Scenes;

public delegate IMuseDash1SceneUI UIFactoryFn(IMuseDash1SceneInstance scene, RhythmGameLevel game);
