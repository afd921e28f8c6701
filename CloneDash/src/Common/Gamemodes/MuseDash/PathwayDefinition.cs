/*
 * One pathway's name, bound input action, normalized height, asset choices and color.
 */
using CloneDash.Game.Input;
using Nucleus.Common.Types;

namespace CloneDash.Common.Gamemodes.MuseDash;

public sealed record PathwayDefinition(string Name, InputAction Action, float NormalizedY, PathwayAssetPreference[] Assets, Color Color);
