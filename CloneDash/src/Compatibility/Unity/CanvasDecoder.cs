/*
 * Holds the animation state kept for a canvas. An animator keeps its clips by state name and its
 * decoded clips by name, along with a current clip and a time. Each clip carries bindings that
 * pair component and curve indices with a property name and a target node, plus a list of names
 * left unmapped.
 */
using System.Numerics;

using AssetStudio;
using AssetStudio.CanvasHelpers;

using BCnEncoder.Decoder;
using BCnEncoder.Shared;

using CommunityToolkit.HighPerformance;

using Nucleus.Diagnostics;
using Nucleus.Interop;
using Nucleus.Models;
using Nucleus.Particles;

namespace CloneDash.Compatibility.Unity;

internal class CanvasClipBinding
{
    public int Component;
    public int Curve;
    public string Property = "";
    public CanvasNode? Target;
}

internal class CanvasClip
{
    public readonly List<CanvasClipBinding> Bindings = new();
    public DecodedClip? Decoded;
    public string Name = "";
    public readonly List<string> Unmapped = new();
}

public class CanvasAnimator
{
    internal readonly Dictionary<string, AnimationClip> States = new();
    internal readonly Dictionary<string, CanvasClip> Decoded = new();
    internal CanvasClip? Current;
    public string? ControllerName;
    public string? DefaultState;
    public CanvasNode? Node;
    public IEnumerable<string> StateNames => States.Keys;
    public float Time;
}
