/*
 * Stand-in for the Unity asset reader: a namespace of canvas helpers that a file imports but whose
 * types it doesn't use.
 */
namespace AssetStudio.CanvasHelpers;

internal static class NamespaceMarker;
