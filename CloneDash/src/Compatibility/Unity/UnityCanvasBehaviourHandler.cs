/*
 * The hook that imports canvas behaviours the canvas import doesn't model.
 */
using System.Collections.Specialized;
using AssetStudio;

namespace CloneDash.Compatibility.Unity;

/// <summary>Handles a canvas MonoBehaviour that the import doesn't model; true when it was used.</summary>
public delegate bool UnityCanvasBehaviourHandler(UnityCanvas canvas, CanvasNode node, MonoBehaviour behaviour, string scriptName, OrderedDictionary data);
