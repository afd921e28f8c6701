using Nucleus.Common;
using Nucleus.Common.Logging;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>
/// Resolves the model's constraints for the current frame: sorts them by Order, solves each one that
/// is active in the current skin, and invalidates the transforms that depend on the solved bones.
/// </summary>
public class EditorConstraintSolver
{
	private EditorModel sn;
	private readonly List<EditorConstraint> sorted;
	private bool solvedLast;

	private static readonly Comparison<EditorConstraint> byOrder = (a, b) => a.Order.CompareTo(b.Order);

	public EditorConstraintSolver(EditorModel model)
	{
		sn = model;
		sorted = [];
	}

	/// <summary>Resolve all constraints for the current frame's pose.</summary>
	public void Update()
	{
		// Active flags must be right before IsActiveIn checks run below.
		UpdateActiveBones();

		sorted.Clear();
		sorted.AddRange(sn.IkConstraints);
		sorted.AddRange(sn.TransformConstraints);
		sorted.AddRange(sn.PathConstraints);

		EditorBone? root = sn.Root;
		if (root == null)
			return;

		if (sorted.Count == 0)
		{
			// Without this the last solved pose would stay on the bones after the last constraint
			// is removed.
			if (solvedLast)
				root.InvalidateTransform(); // A solve just went away: recompute once, then stay idle.

			solvedLast = false;
			return;
		}

		// Constraints later in Order see the bones earlier ones already moved.
		sorted.Sort(byOrder);
		solvedLast = true;
		// Invalidated every frame a solve happens, since the curves and poses may have changed.
		root.InvalidateTransform();

		// Reset what the previous frame's solves applied to each bone.
		foreach (EditorBone candidate in sn.GetAllBones())
			candidate.ResetApplied();

		bool animating = ModelEditor.Active?.AnimationMode == true;
		EditorSkin? skin = sn.ActiveSkin;
		foreach (EditorConstraint constraint in sorted)
		{
			if (!constraint.IsActiveIn(skin))
				continue;

			constraint.Solve(animating);

			// Children of the solved bones that are not themselves constrained need recomputing.
			List<EditorBone> affected = constraint.Bones;
			foreach (EditorBone moved in affected)
				foreach (EditorBone child in moved.Children)
					if (!affected.Contains(child))
						child.InvalidateTransform();
		}
	}

	/// <summary>Recompute <see cref="EditorBone.IsActive"/> from the active skin.</summary>
	private void UpdateActiveBones()
	{
		foreach (EditorBone bone in sn.GetAllBones())
			bone.IsActive = !bone.SkinRequired; // Skin-required bones start off.

		EditorSkin? skin = sn.ActiveSkin;
		if (skin == null)
			return;

		// Walk each skin bone up to the root: every ancestor is active too.
		foreach (EditorBone bone in skin.Bones)
			for (EditorBone? current = bone; current != null; current = current.Parent)
				current.IsActive = true;
	}
}
