/*
 * Summarizes a selection for the properties UI: shared type, first and last items, and count. It
 * is valid once Count is positive, which also tells nullable analysis that Last is set.
 */
namespace Nucleus.ModelEditor;

using System.Diagnostics.CodeAnalysis;

public struct PreUIDeterminations : IValidatable
{
	public bool OnlySelectedOne;
	public bool AllShareAType;
	public Type? SharedType;
	public IEditorType[] Selected;
	public IEditorType? First;
	public IEditorType? Last;
	public int Count;

	[MemberNotNullWhen( true, nameof( Last ) )]
	public bool IsValid() => Count > 0;
}
