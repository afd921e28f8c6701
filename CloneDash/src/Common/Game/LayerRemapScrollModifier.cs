namespace CloneDash.Common.Game;
/// <summary>
/// A <see cref="ScrollModifier"/> that returns a different <see cref="TimeRemap"/>
/// per layer
/// </summary>
public class LayerRemapScrollModifier(IReadOnlyDictionary<int, TimeRemap> remaps) : ScrollModifier {
	/// <summary>
	/// A layer with no entry gets default(TimeRemap).
	/// </summary>
	public override TimeRemap GetRemap (IScrollable note)
		=> remaps.GetValueOrDefault(note.Layer);
}
