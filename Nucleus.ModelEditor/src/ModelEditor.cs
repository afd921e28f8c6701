/*
 * Declares the editor's shared modes, interfaces and data types: transform and edit-mode enums,
 * viewport selection flags, keyframe states and property kinds, weight painting modes, interfaces
 * for keyframed values, setup and current values, outliner nodes and timelines bound to a bone or
 * slot, and a quad of corner points.
 */
using Nucleus.Audio;
using Nucleus.Common;
using Nucleus.Common.Graphics;
using Nucleus.Common.Input;
using Nucleus.Common.Models;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Extensions;
using Nucleus.Graphics;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;
using Nucleus.UI.Layout;
using Nucleus.UI.Windows;
using Newtonsoft.Json;

namespace Nucleus.ModelEditor;

public enum EditClipping_Mode { Create, Delete, New }
public enum EditMesh_Mode { Modify, Create, Delete, New, Reset }
public enum EditorDefaultOperator { PoseBoneToTarget, ChangeMeshWeights, CreateNewBones, RotateSelection, TranslateSelection, ScaleSelection, ShearSelection }
public enum EditorTransformMode { LocalCoordinates, ParentCoordinates, WorldCoordinates }
/// <summary>
/// Bones, Images and Meshes are single bits and Other is the sign bit alone, so All is those four
/// bits ORed together; NotApplicable is -1 and None is 0.
/// </summary>
public enum ViewportSelectMode
{
    NotApplicable = -1,
    None = 0,
    Bones = 1,
    Images = 2,
    Meshes = 4,
    Other = int.MinValue,
    All = (Other | Bones | Images | Meshes),
}
public enum UserTransformMode
{
    LocalSpace,
    WorldSpace,
    ParentSpace,
}

/// <summary>
/// T is the type of the animated value that is read and keyframed.
/// </summary>
public interface IKeyframeQueryable<T>
{
    /// <summary> Returns whether an animated object has a timestamp set to the given time. </summary>
    public bool KeyframedAtTime(double time);
    /// <summary> Returns whether an animated object has a keyframe at the given time, and its value. </summary>
    public bool TryGetKeyframedValueAtTime(double time, out T value);
    /// <summary> Adds a keyframe to an animated object at a given time of input value. </summary>
    public void InsertKeyframe(double time, T value);
}
public interface IProperty<T>
{
    /// <summary> Returns the setup value of an object. </summary>
    public T GetSetupValue();
    /// <summary> Returns the current value of an object. </summary>
    public T GetValue();
    public bool Compare(T a, T b);
}
public interface IContainsOutlinerNodes
{
    OutlinerNode AddNode(string text, string? icon = null);
}
public interface IBoneTimeline
{
    public EditorBone Bone { get; set; }
}
/// <summary>
/// Timelines for a slot expose it here, as bone timelines do their bone through IBoneTimeline.
/// </summary>
public interface ISlotTimeline
{
    public EditorSlot Slot { get; set; }
}
/// <summary>
/// Four corners named top-left, top-right, bottom-left and bottom-right, with an optional texture
/// and atlas region.
/// </summary>
public struct QuadPoints
{
    public ITexture? Texture;
    public IModelAtlasRegion? Region;
    public Vector2F TL;
    public Vector2F TR;
    public Vector2F BL;
    public Vector2F BR;
}
public enum KeyframeState { NotKeyframed, PendingKeyframe, Keyframed }
/// <summary>
/// Names carry their owner as a prefix, so bone, slot, model and constraint timelines group by
/// name.
/// </summary>
public enum KeyframeProperty
{
    None,
    Bone_Rotation, Bone_Translation, Bone_Scale, Bone_Shear, Bone_TransformMode,
    Slot_Attachment, Slot_Color,
    Model_DrawOrder, Event, Deform,
    Ik_Constraint, Transform_Constraint, Path_Position, Path_Spacing, Path_Mix,
}

public enum WeightsMode
{
    Direct,
    Add,
    Remove,
    Replace,
}
