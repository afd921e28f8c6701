namespace CloneDash.Common.Gamemodes.MuseDash;

public class PathwaysComponent(PathwayLayout layout) {
    public PathwayLayout Layout { get; } = layout;

    /// <summary>The pathways at or above the center line.</summary>  
    public PathwaySet AirSidePathways {
        get {
            // Tests every pathway against the center line, so pathways sharing a height land on
            // the same side.
            var set = PathwaySet.None;

            for (int i = 0; i < Layout.Count; i++) {
                if (Layout.IsAirSide(Layout.PathwayAt(i))) {
                    set = set.With(Layout.PathwayAt(i));
                }
            }

            return set;
        }
    }

    /// <summary>
    /// The bottom-most pathway, because definitions run top to bottom.
    /// </summary>
    public PathwayId GroundPathway => Layout.PathwayAt(Layout.Count - 1);

    /// <summary>The pathways below the center line.</summary>  
    public PathwaySet GroundSidePathways => Layout.All & PathwaySet.FromBits(~AirSidePathways.Bits);

    /// <summary>
    /// The top-most pathway; in a one-pathway layout it is also GroundPathway.
    /// </summary>
    public PathwayId JumpPathway => Layout.PathwayAt(0);

    /// <summary>  
    /// The single pathway in the given set when exactly one is set,  
    /// the ground-most pathway otherwise.  
    /// </summary>  
    public PathwayId PrimaryPathway(PathwaySet pathways) {
        // Clamping first means bits outside this layout neither count toward the single match nor
        // get returned.
        var pathway = Layout.Clamp(pathways);

        // An empty set and a set of two or more both fall back to the ground pathway.
        if (pathway.Count != 1) {
            return this.GroundPathway;
        }

        return pathway.First;
    }
}
