using System;
using Nucleus.Models;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>
/// Translates every transform control between the <b>Local</b> (parent
/// relative), <b>World</b> (screen) and <b>Parent</b> (target-bone) coordinate
/// systems. The rotation, translation and scale editors all read and write
/// through here, and the gizmo offers an orientation to match.
/// </summary>
public static class TransformAxes {

	/// <summary>Reads the mode off the editor so every caller resolves it the same way.</summary>
	public static EditorTransformMode Mode => ModelEditor.Active.Editor.TransformMode;

	/// <summary>The parent bone's world transform, or null for the root.</summary>
	private static Transformation? ParentWorld( IEditorType item ) => item switch {
		EditorBone b       => b.Parent?.WorldTransform,
		EditorAttachment a => a.Slot.Bone.WorldTransform,
		_                  => null
	};

	/// <summary>
	/// The item's own world transform, for a bone, a region attachment or a
	/// vertex attachment.
	/// </summary>
	private static Transformation? World( IEditorType item ) => item switch {
		EditorBone b             => b.WorldTransform,
		EditorRegionAttachment r => r.WorldTransform,
		EditorVertexAttachment v => v.WorldTransform,
		_                        => null
	};

	/// <summary>
	/// Rotates counter-clockwise by degrees. For example, (1, 0) rotated by 90 gives (0, 1).
	/// </summary>
	private static Vector2F Rotate( Vector2F vector, float degrees ) {
		var (sin, cos) = MathF.SinCos(degrees * MathF.PI / 180.0f);
		return new Vector2F(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
	}

	/// <summary>
	/// World mode wraps the angle into [0, 360). Local and parent modes return the stored local
	/// rotation unchanged.
	/// </summary>
	public static float GetRotation( IEditorType item, EditorTransformMode mode ) =>
		mode == EditorTransformMode.WorldCoordinates
			? Wrap(item.GetWorldRotation())
			: item.GetRotation( UserTransformMode.LocalSpace );

	/// <summary>A [0, 360) angle.</summary>
	private static float Wrap( float angle ) => angle is >= 0 and < 360 ? angle : (float)(((angle % 360.0) + 360.0) % 360.0);

	/// <summary>
	/// The flag is true for every mode except world, so parent mode edits the rotation the same way
	/// local mode does.
	/// </summary>
	public static void SetRotation( IEditorType item, float value, EditorTransformMode mode ) => item.EditRotation( value, mode != EditorTransformMode.WorldCoordinates );

	public static Vector2F GetTranslation( IEditorType item, EditorTransformMode mode ) {
		var local = new Vector2F( item.GetTranslationX( UserTransformMode.LocalSpace ), item.GetTranslationY( UserTransformMode.LocalSpace ) );
		// Local coordinates means along the item's own axes, so the parent-space offset is rotated
		// back by the item's rotation. In world mode a root or an unrecognised item has no parent
		// transform and falls back to the parent-space value.
		return mode switch {
			EditorTransformMode.LocalCoordinates  => Rotate(local, -item.GetRotation( UserTransformMode.LocalSpace )),
			EditorTransformMode.WorldCoordinates => ParentWorld(item) is { } w ? w.LocalToWorld(ref local) : local,
			_                                    => local
		};
	}

	public static void SetTranslation( IEditorType item, int axis, float value, EditorTransformMode mode ) {
		var vector = GetTranslation(item, mode);
		// Only one axis changes. The other axis keeps its value as seen in the current mode.
		vector = axis == 0 ? new Vector2F(value, vector.Y) : new Vector2F(vector.X, value);
		// This undoes GetTranslation's conversion so the stored value stays in parent space.
		var local = mode switch {
			EditorTransformMode.LocalCoordinates  => Rotate(vector, item.GetRotation( UserTransformMode.LocalSpace )),
			EditorTransformMode.WorldCoordinates => ParentWorld(item) is { } w ? w.WorldToLocal(ref vector) : vector,
			_                                    => vector
		};
		item.EditTranslationX( local.X, UserTransformMode.LocalSpace );
		item.EditTranslationY( local.Y, UserTransformMode.LocalSpace );
	}

	/// <summary>
	/// In world space, the scale decomposed from the world transform, keeping
	/// the signs of the local scale.
	/// </summary>
	public static Vector2F GetScale( IEditorType item, EditorTransformMode mode ) {
		var scale = new Vector2F( item.GetScaleX(), item.GetScaleY() );
		if ( mode != EditorTransformMode.WorldCoordinates || World(item) is not { } w ) return scale;
		// Each axis's world scale is the length of that column of the world matrix, and the sign
		// comes from the local scale. For example, A = 0 and C = 2 give a world X scale of 2, or
		// -2 if the local X scale is negative.
		return new Vector2F( MathF.Sqrt(w.A * w.A + w.C * w.C) * MathF.Sign(scale.X), MathF.Sqrt(w.B * w.B + w.D * w.D) * MathF.Sign(scale.Y) );
	}

	/// <summary>
	/// In world space the edited value is the desired world scale, which is
	/// converted back to a local scale before it is written.
	/// </summary>
	public static void SetScale( IEditorType item, int axis, float value, EditorTransformMode mode ) {
		var current = axis == 0 ? item.GetScaleX() : item.GetScaleY();
		var stub    = axis == 0 ? GetScale(item, mode).X : GetScale(item, mode).Y;
		// This scales the local value by the ratio of the wanted world scale to the current one.
		// For example, a local scale of 2 that shows as 4 in world space, set to 6, becomes 2 * 6
		// / 4 = 3. A zero world scale writes the value unchanged.
		var local   = mode == EditorTransformMode.WorldCoordinates && stub != 0 ? current * value / stub : value;
		if ( axis == 0 ) item.EditScaleX( local );
		else item.EditScaleY( local );
	}

	/// <summary>The angle the gizmo arrows point at for the current mode.</summary>
	public static float GizmoRotation( IEditorType item, EditorTransformMode mode ) => mode switch {
		EditorTransformMode.ParentCoordinates => ParentWorld(item) is { } w ? MathF.Atan2(w.C, w.A) * 180.0f / MathF.PI : 0.0f,
		EditorTransformMode.WorldCoordinates => 0.0f,
		_                                   => item.GetScreenRotation()
	};
}
