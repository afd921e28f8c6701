/*
 * Describes one node of an imported canvas tree: its rect layout values, its transform, visuals
 * such as image, text, outline and particles, and its links to Parent and Children. Find walks
 * down through Children by a slash-separated path of names, and IsActiveInHierarchy walks up
 * through Parent, so both depend on those links being filled in consistently. World, RectMin and
 * RectSize can only be set from inside the assembly.
 */
using AssetStudio;
using Nucleus.Models;
using Nucleus.Particles;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace CloneDash.Compatibility.Unity;

public class CanvasNode
{
    public bool Active = true;
    public Vector2 AnchorMax;
    public Vector2 AnchorMin;
    public Vector2 AnchoredPosition;
    public Vector2 SizeDelta;
    public bool Button;
    public readonly List<CanvasNode> Children = new();
    public Action? CustomRender;
    internal Vector3 Euler;
    internal bool EulerAnimated;
    public bool HorizontalFit;
    public float GroupAlpha = 1f;
    public bool IsRect = true;
    public CanvasImage? Image;
    public Vector3? LocalPositionOverride;
    public float LocalZ;
    public bool Mask;
    public Vector2 MaskOverflow;
    public string Name = "";
    public string Path = "";
    public Vector2 Pivot = new(0.5f, 0.5f);
    public CanvasOutline? Outline;
    public CanvasNode? Parent;
    public ParticleSystemDefinition? ParticleDefinition;
    internal ParticleCollection? ParticleCollection;
    internal int ParticleScalingMode;
    public Vector2 RectMin {
        get;
        internal set;
    }

    public Vector2 RectSize {
        get;
        internal set;
    }
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;
    public bool ShowMaskGraphic = true;
    public int? SortingOrder;
    public string Source = "";
    public CanvasText? Text;
    internal float RenderAlpha = 1f;
    public readonly List<CanvasTween> Tweens = new();
    public readonly List<string> Notes = new();
    public readonly List<string> Unsupported = new();

    /// <summary>The node's world-space transform.</summary>
    public Matrix4x4 World {
        get;
        internal set;
    } = Matrix4x4.Identity;

    public CanvasNode? Find(ReadOnlySpan<char> path)
    {
        var node = this;

        // Each segment picks the first child whose Name equals it exactly, case-sensitive; for
        // example "Panel/Button" goes to the child Panel, then to that child's child Button. An
        // empty segment, from a leading slash or "//", only matches a child with an empty Name.
        foreach (var range in path.Split('/')) {
            var segment = path[range];
            CanvasNode? next = null;

            foreach (var child in node.Children)
                if (segment.SequenceEqual(child.Name.AsSpan())) {
                    next = child;
                    break;
                }

            // One missing segment fails the whole lookup; it does not return the deepest node
            // matched so far.
            if (next == null)
                return null;

            node = next;
        }

        return node;
    }

    public bool IsActiveInHierarchy()
    {
        // A node counts as active only if it and every ancestor up to the root have Active set, so
        // one inactive ancestor hides the whole subtree.
        for (var node = this; node != null; node = node.Parent) {
            if (!node.Active)
                return false;
        }

        return true;
    }
}
