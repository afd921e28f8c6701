/*
 * Holds a set of integer counters that start at zero; the class has no logic, so callers update
 * and read them.
 */
namespace CloneDash.Compatibility.MuseDash.Core;
[Nucleus.MarkForStaticConstruction]
public class MD1ConversionStats()
{
	/// <summary>
	/// These are public fields rather than properties, so callers can increment them directly with
	/// ++ or pass them by ref.
	/// </summary>
	public int IkConstraints;
	public int TransformConstraints;
	public int PathConstraints;
	public int IkTimelines;
	public int TransformTimelines;
	public int PathTimelines;
	public int DeformTimelines;
	public int DeformKeys;
	public int Events;
	public int EventKeys;
	public int Paths;
	public int LinkedMeshes;
	public int TwoColorTimelines;
	public int BoundingBoxes;
	public int Points;
	public int UnresolvedDeforms;
	public int UnresolvedLinkedMeshes;
}
