using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CloneDash.Game.Input;
using Nucleus.Common.Types;

namespace CloneDash.Common.Gamemodes.MuseDash;

/// <summary>  
/// Immutable list of pathways for one game mode, ordered top to bottom.  
/// The amount of pathways is dynamic (from 1 to <see cref="MAX_PATHWAYS"/>).  
/// </summary>  
public sealed class PathwayLayout {
    /// <summary>Most pathways a single layout can hold.</summary>  
    public const int MAX_PATHWAYS = 16;

    /// <summary>Asset set name for the air side of the lane.</summary>  
    public const string ASSETS_AIR = "air";

    /// <summary>Asset set name for the middle of the lane.</summary>  
    public const string ASSETS_MIDDLE = "middle";

    /// <summary>Asset set name for the road side of the lane.</summary>  
    public const string ASSETS_ROAD = "road";

    public static readonly Color MUSEDASH_TOP_COLOR = new Color(178, 255, 252, 120);
    public static readonly Color MUSEDASH_BOTTOM_COLOR = new Color(248, 178, 255, 120);

    public static readonly Color CENTER_COLOR = new Color(220, 160, 140, 255);
    
    public static readonly PathwayId MuseDashTop = new PathwayId(0);
    public static readonly PathwayId MuseDashBottom = new PathwayId(1);

    /// <summary>Muse Dash lane: air above, road below.</summary>  
    public static readonly PathwayLayout MuseDash = new PathwayLayout(
        new PathwayDefinition("Top", MuseDashActions.Air, 1f, [new("air", 0)], MUSEDASH_TOP_COLOR),
        new PathwayDefinition("Bottom", MuseDashActions.Ground, 0f, [new("road", 0)], MUSEDASH_BOTTOM_COLOR)
    );

    /// <summary>
    /// MuseDash is always present. Contains uses reference equality, since this class overrides no
    /// equality, so only the same instance is skipped.
    /// </summary>
    private static readonly List<PathwayLayout> registered = [MuseDash];

    /// <summary>  
    /// Layouts added through <see cref="Register"/>.  
    /// </summary>  
    public static IReadOnlyList<PathwayLayout> Registered => registered;

    public static void Register(PathwayLayout layout) {
        if (!registered.Contains(layout)) {
            registered.Add(layout);
        }
    }

    /// <summary>Pathways in order, top to bottom.</summary>  
    private readonly PathwayDefinition[] definitions;

    /// <summary>Number of pathways, fixed for the layout's lifetime.</summary>  
    public int Count => definitions.Length;

    /// <summary>A set holding every pathway this layout has.</summary>  
    public PathwaySet All { get; }

    /// <summary>Height of the horizontal center line of the lane.</summary>  
    public float CenterNormalizedY { get; }

    /// <summary>
    /// Span properties cannot be serialized by System.Text.Json, so this view is left out.
    /// </summary>
    [JsonIgnore]
    public ReadOnlySpan<PathwayDefinition> Definitions => definitions;

    /// <summary>
    /// No bounds check beyond the array's own; an id from a larger layout throws
    /// IndexOutOfRangeException.
    /// </summary>
    public PathwayDefinition this[PathwayId pathway] => definitions[pathway.Index];

    /// <summary>  
    /// Creates a layout.  
    /// </summary>  
    /// <param name="definitions">  
    /// Pathways ordered top to bottom, between 1 and <see cref="MAX_PATHWAYS"/>.  
    /// </param>  
    public PathwayLayout(params PathwayDefinition[] definitions) {
        // The upper bound keeps the All mask within a 32-bit word and pathway indices within a
        // byte.
        if (definitions.Length <= 0 || definitions.Length > MAX_PATHWAYS) {
            throw new ArgumentException($"A pathway layout needs 1 to {MAX_PATHWAYS} pathways, got {definitions.Length}.");
        }

        // Equal heights pass, so two pathways may share a height; only an upward step is rejected.
        for (int i = 1; i < definitions.Length; i++) {
            if (definitions[i].NormalizedY > definitions[i - 1].NormalizedY) {
                throw new ArgumentException($"Pathway layout pathways must be ordered top to bottom.");
            }
        }

        this.definitions = definitions;
        // Sets the low Count bits: 2 pathways give 32 - 2 = 30, and uint.MaxValue >> 30 = 0b11.
        // Count is at least 1, so the shift stays between 16 and 31.
        this.All = PathwaySet.FromBits(uint.MaxValue >> (32 - definitions.Length));
        // Midpoint of the top and bottom heights: 1 and 0 give 0.5. With one pathway it equals
        // that pathway's height, so it counts as air side.
        this.CenterNormalizedY = (definitions[0].NormalizedY + definitions[^1].NormalizedY) / 2f;
    }

    /// <summary>
    /// The index is not checked; values over 255 wrap when cast to byte.
    /// </summary>
    public PathwayId PathwayAt(int index) => new PathwayId((byte)index);

    /// <summary>Whether a pathway lies at or above the center line.</summary>  
    public bool IsAirSide(PathwayId pathway) => definitions[pathway.Index].NormalizedY >= CenterNormalizedY;

    /// <summary>  
    /// The first pathway bound to an action, or null when no pathway  
    /// uses it.  
    /// </summary>  
    public PathwayId? Find(InputAction action) {
        // Returns the lowest index when several pathways share an action.
        for (int i = 0; i < definitions.Length; i++) {
            if (definitions[i].Action == action) {
                return new PathwayId((byte)i);
            }
        }

        return null;
    }

    /// <summary>Finds a pathway by its name, or null when missing.</summary>  
    public PathwayId? Find(string name) {
        for (int i = 0; i < definitions.Length; i++) {
            // Ordinal, case-sensitive comparison; the first match wins.
            if (definitions[i].Name == name) {
                return new PathwayId((byte)i);
            }
        }

        return null;
    }

    /// <summary>  
    /// Drops pathways this layout does not have, so a set carried over from  
    /// another layout cannot point outside this one.  
    /// </summary>  
    public PathwaySet Clamp(PathwaySet set) => set & All;

    /// <summary>  
    /// Interpolates a height: 0 gives roadY, 1 gives airY.  
    /// </summary>  
    public static float LerpY(float normalizedY, float roadY, float airY) => roadY + (airY - roadY) * normalizedY;
}
