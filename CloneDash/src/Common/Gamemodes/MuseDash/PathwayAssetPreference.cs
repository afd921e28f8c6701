/*
 * An asset set name paired with a hue shift that defaults to zero.
 */
namespace CloneDash.Common.Gamemodes.MuseDash;

public readonly record struct PathwayAssetPreference(string AssetSet, float HueShift = 0);
