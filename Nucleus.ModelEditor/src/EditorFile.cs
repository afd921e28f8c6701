/*
 * The open document: its models, where it is saved, and every edit made to it. Each edit is
 * applied and recorded on the level's action stack, so it can be undone. Saved as JSON (.nm4src)
 * with object references kept and only whitelisted types named.
 */
using System.Collections;
using Newtonsoft.Json;
using Nucleus.Models;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>
/// Every edit goes through Record or SetProperty. They apply the change at once and push the same
/// closures for undo and redo, so objects made before recording are reused when an edit is redone.
/// </summary>
public class EditorFile
{
	public List<EditorModel> Models { get; set; } = [];
	/// <summary>
	/// Not saved. Load and Save set it after the read or write has succeeded.
	/// </summary>
	[JsonIgnore] public string? DiskPath { get; set; }
	[JsonIgnore] public Operator? ActiveOperator { get; set; }
	public UI.ExportSettings Export { get; set; } = new();
	/// <summary>
	/// The instance survives a file switch; HandListenersTo passes it on.
	/// </summary>
	[JsonIgnore] public TimelineManager Timeline { get; private set; } = new();
	/// <summary>
	/// The first model, in list order, that has an animation open.
	/// </summary>
	[JsonIgnore] public EditorAnimation? ActiveAnimation => Models.Select(x => x.ActiveAnimation).FirstOrDefault(x => x != null);

	/// <summary>
	/// Null when no editor is open. Record still applies the change but nothing is recorded.
	/// </summary>
	private static ActionStack? Actions => ModelEditor.Active?.Actions;

	/// <summary>Applies an edit now and records it for undo.</summary>
	private static void Record(string name, Action redo, Action undo)
	{
		// The redo delegate runs now and again on each redo, so it has to be safe to repeat; each
		// one re-adds the same captured instance.
		redo();
		Actions?.Push(name, redo, undo);
	}

	/// <summary>
	/// A new settings object on each access. Auto writes $type only where the runtime type differs
	/// from the declared one, the binder limits which types may be named, and Objects keeps shared
	/// references as $id and $ref, so parent and child links point back to the same instances after
	/// loading.
	/// </summary>
	private static JsonSerializerSettings Settings => new()
	{
		TypeNameHandling = TypeNameHandling.Auto,
		PreserveReferencesHandling = PreserveReferencesHandling.Objects,
		SerializationBinder = new ModelEditorSerializationBinder(),
		Formatting = Formatting.Indented,
	};

	public string Serialize() => JsonConvert.SerializeObject(this, Settings);

	/// <summary>Reads a file written by <see cref="Serialize"/> and puts its models in their setup pose.</summary>
	public static EditorFile Deserialize(string json)
	{
		// A document that deserializes to null, such as the literal null, is reported as an empty
		// file.
		EditorFile file = JsonConvert.DeserializeObject<EditorFile>(json, Settings) ?? throw new JsonSerializationException("Empty file.");
		foreach (EditorModel model in file.Models)
		{
			// The current pose fields are not saved, so the bones list is rebuilt and the setup
			// pose copied into the current pose before anything reads it.
			model.InvalidateBonesList();
			model.ResetToSetupPose();
		}
		return file;
	}

	public static EditorFile Load(string path)
	{
		EditorFile file = Deserialize(System.IO.File.ReadAllText(path));
		file.DiskPath = path;
		return file;
	}

	public void Save(string path)
	{
		System.IO.File.WriteAllText(path, Serialize());
		DiskPath = path;
	}

	/// <summary>A new model holding its root bone.</summary>
	public EditorModel AddModel(string name)
	{
		// The root is made outside Record, so after undo and redo the same model comes back with
		// the same root.
		EditorModel model = new() { Name = name };
		model.Root = new EditorBone { Model = model, Name = "root" };
		Record("New model", () => Models.Add(model), () => Models.Remove(model));
		return model;
	}

	private static string UniqueName(string name, Func<string, bool> taken)
	{
		string unique = name;
		// The counter starts at 2, so the unnumbered name comes first. Example: if "bone" and
		// "bone2" are taken, the result is "bone3".
		for (int i = 2; taken(unique); i++)
			unique = name + i;
		return unique;
	}

	public EditorReturnResult<EditorBone> AddBone(EditorModel model, EditorBone parent)
	{
		// The name is checked against every bone in the model. The bone is created before
		// recording, so a redo brings back this same object.
		EditorBone bone = new() { Model = model, Parent = parent, Name = UniqueName("bone", n => model.GetAllBones().Any(b => b.Name == n)) };
		Record("New bone",
			() => { parent.Children.Add(bone); model.InvalidateBonesList(); bone.ResetToSetupPose(); },
			() => { parent.Children.Remove(bone); model.InvalidateBonesList(); ModelEditor.Active?.UnselectObject(bone); });
		return bone;
	}

	public EditorReturnResult<EditorSlot> AddSlot(EditorModel model, EditorBone bone)
	{
		// The name is unique among the model's slots. The slot is appended to both the bone's list
		// and the model's list.
		EditorSlot slot = new() { Bone = bone, Name = UniqueName("slot", n => model.Slots.Any(s => s.Name == n)) };
		Record("New slot",
			() => { bone.Slots.Add(slot); model.Slots.Add(slot); },
			() => { bone.Slots.Remove(slot); model.Slots.Remove(slot); ModelEditor.Active?.UnselectObject(slot); });
		return slot;
	}

	/// <summary>Adds an attachment to a slot, named uniquely there, and shows it on the slot.</summary>
	public EditorReturnResult<T> AddAttachment<T>(EditorSlot slot, T attachment) where T : EditorAttachment
	{
		// The slot and name are assigned outside Record and stay on the attachment after undo.
		attachment.Slot = slot;
		// A blank name falls back to the type name, so a blank path name becomes "path", then
		// "path2", and so on.
		attachment.Name = UniqueName(string.IsNullOrWhiteSpace(attachment.Name) ? attachment.SingleName : attachment.Name, n => slot.IsAttachmentNameTaken(n));
		// Captured before the change so that undo can show the previous attachment again.
		EditorAttachment? shown = slot.SetupActiveAttachment;
		Record($"New {attachment.SingleName}",
			() => { slot.Attachments.Add(attachment); slot.SetupActiveAttachment = slot.ActiveAttachment = attachment; },
			() => { slot.Attachments.Remove(attachment); slot.SetupActiveAttachment = slot.ActiveAttachment = shown; ModelEditor.Active?.UnselectObject(attachment); });
		return attachment;
	}

	/// <summary>A region showing a PNG image, kept by its full path.</summary>
	public EditorReturnResult<EditorRegionAttachment> AddRegionAttachment(EditorSlot slot, string path)
	{
		if (!System.IO.File.Exists(path))
			return new(null!, $"No image at '{path}'.");
		return AddAttachment(slot, new EditorRegionAttachment { Name = System.IO.Path.GetFileNameWithoutExtension(path), Path = System.IO.Path.GetFullPath(path) });
	}

	/// <summary>A mesh showing an image, its outline traced around the image's opaque pixels, centred on the slot's bone.</summary>
	public EditorReturnResult<EditorMeshAttachment> AddMeshAttachment(EditorSlot slot, string path)
	{
		if (!System.IO.File.Exists(path))
			return new(null!, $"No image at '{path}'.");
		var image = Nucleus.Common.Images.Image.LoadImage(path);
		List<Vector2F>? outline;
		// The tracer gets a Random seeded with 0, so its random choices repeat from run to run.
		// The image is unloaded even when Trace throws.
		try { outline = MeshTracer.Trace(image, 50, 50, 50, 10, 2, new Random(0)); }
		finally { Nucleus.Common.Images.Image.UnloadImage(image); }
		// Fewer than three points can't enclose an area.
		if (outline == null || outline.Count < 3)
			return new(null!, $"The image '{path}' has nothing opaque to trace.");
		EditorMeshAttachment mesh = new() { Name = System.IO.Path.GetFileNameWithoutExtension(path), Path = System.IO.Path.GetFullPath(path) };
		foreach (Vector2F uv in outline)
			mesh.ShapeEdges.Add(new EditorVertex { Attachment = mesh, X = (uv.X - 0.5f) * image.Width, Y = (uv.Y - 0.5f) * image.Height, U = uv.X, V = 1 - uv.Y });
		return AddAttachment(slot, mesh);
	}

	/// <summary>An open path of two knots (handle, point, handle) across the slot's bone.</summary>
	public EditorReturnResult<EditorPathAttachment> AddPathAttachment(EditorSlot slot)
	{
		EditorPathAttachment path = new() { Color = new(255, 150, 60) };
		// Six vertices, grouped in threes, running left to right from x -150 to 150.
		foreach (var (x, y) in new[] { (-150f, -50f), (-100f, 0f), (-50f, 50f), (50f, 50f), (100f, 0f), (150f, -50f) })
			path.ShapeEdges.Add(new EditorVertex { Attachment = path, X = x, Y = y });
		return AddAttachment(slot, path);
	}

	/// <summary>A square clipping polygon about the slot's bone, clipping up to the end of the draw order.</summary>
	public EditorReturnResult<EditorClippingAttachment> AddClippingAttachment(EditorSlot slot)
	{
		EditorClippingAttachment clipping = new() { Color = new(210, 90, 255) };
		// A 200-unit square. EditorClipping needs at least three edges, so this shape clips as
		// soon as it is shown.
		foreach (var (x, y) in new[] { (-100f, -100f), (100f, -100f), (100f, 100f), (-100f, 100f) })
			clipping.ShapeEdges.Add(new EditorVertex { Attachment = clipping, X = x, Y = y });
		return AddAttachment(slot, clipping);
	}

	public EditorResult RemoveAttachment(EditorAttachment attachment)
	{
		EditorSlot slot = attachment.Slot;
		// The index is captured so undo puts the attachment back in the same place. The shown
		// attachment is cleared only when it was the one being removed.
		int index = slot.Attachments.IndexOf(attachment);
		EditorAttachment? shown = slot.SetupActiveAttachment;
		Record("Delete attachment",
			() => { slot.Attachments.Remove(attachment); if (shown == attachment) slot.SetupActiveAttachment = slot.ActiveAttachment = null; ModelEditor.Active?.UnselectObject(attachment); },
			() => { slot.Attachments.Insert(index, attachment); slot.SetupActiveAttachment = slot.ActiveAttachment = shown; });
		return EditorResult.OK;
	}

	public EditorReturnResult<EditorSkin> AddSkin(EditorModel model, string name)
	{
		// Only duplicates are rejected here; an empty name is not checked.
		if (model.Skins.Any(x => x.Name == name))
			return new EditorReturnResult<EditorSkin>(null!, $"A skin named '{name}' already exists.");
		EditorSkin skin = new() { Model = model, Name = name };
		Record("New skin", () => model.Skins.Add(skin), () => model.Skins.Remove(skin));
		return skin;
	}

	/// <summary>Renames an object after checking the name is free.</summary>
	public EditorResult SetName(IEditorType item, string name, Func<string> get, Action<string> set)
	{
		if (string.IsNullOrWhiteSpace(name))
			return new EditorResult("The name can't be empty.");
		if (item.IsNameTaken(name))
			return new EditorResult($"The name '{name}' is already taken.");
		// Captured after validation so that undo restores the name the object had before.
		string old = get();
		Record($"Rename {item.SingleName}", () => set(name), () => set(old));
		return EditorResult.OK;
	}

	public EditorResult RenameModel(EditorModel model, string name) => SetName(model, name, () => model.Name, x => model.Name = x);
	public EditorResult RenameBone(EditorBone bone, string name) => SetName(bone, name, () => bone.Name, x => bone.Name = x);
	public EditorResult RenameSlot(EditorSlot slot, string name) => SetName(slot, name, () => slot.Name, x => slot.Name = x);
	public EditorResult RenameSkin(EditorSkin skin, string name) => SetName(skin, name, () => skin.Name, x => skin.Name = x);

	/// <summary>Removes a bone with its children and their slots.</summary>
	public EditorResult RemoveBone(EditorBone bone)
	{
		if (bone.Parent is not { } parent)
			return new EditorResult("The root bone can't be removed.");
		EditorModel model = bone.Model;
		// Undo reinserts the bone at this index among its siblings.
		int index = parent.Children.IndexOf(bone);
		List<EditorBone> removed = [];
		// Gathers the bone and all its descendants depth-first. Only their selection and their
		// model-level slots are touched; their own Parent and Children links stay intact.
		Collect(bone);
		// The slots are listed in ascending index order, so the inserts on undo rebuild the list.
		// Example: from [a, b, c, d], removing b and d leaves [a, c]; inserting b at 1 and then d
		// at 3 gives back [a, b, c, d].
		List<(EditorSlot Slot, int Index)> slots = [.. model.Slots.Select((s, i) => (s, i)).Where(x => removed.Contains(x.s.Bone))];
		Record("Delete bone",
			() =>
			{
				// Detaching only the top bone removes the whole subtree, which undo reattaches in
				// one step.
				parent.Children.Remove(bone);
				foreach (var (slot, _) in slots) model.Slots.Remove(slot);
				foreach (EditorBone b in removed) ModelEditor.Active?.UnselectObject(b);
				model.InvalidateBonesList();
			},
			() =>
			{
				parent.Children.Insert(index, bone);
				foreach (var (slot, at) in slots) model.Slots.Insert(at, slot);
				model.InvalidateBonesList();
			});
		return EditorResult.OK;

		void Collect(EditorBone b)
		{
			removed.Add(b);
			b.Children.ForEach(Collect);
		}
	}

	public EditorResult RemoveSlot(EditorSlot slot)
	{
		EditorModel model = slot.GetModel();
		// Both positions are captured so undo restores the slot's place in the model's list and in
		// the bone's list.
		int index = model.Slots.IndexOf(slot), boneIndex = slot.Bone.Slots.IndexOf(slot);
		Record("Delete slot",
			() => { model.Slots.Remove(slot); slot.Bone.Slots.Remove(slot); ModelEditor.Active?.UnselectObject(slot); },
			() => { model.Slots.Insert(index, slot); slot.Bone.Slots.Insert(boneIndex, slot); });
		return EditorResult.OK;
	}

	public EditorResult RemoveSkin(EditorSkin skin)
	{
		int index = skin.Model.Skins.IndexOf(skin);
		Record("Delete skin", () => { skin.Model.Skins.Remove(skin); ModelEditor.Active?.UnselectObject(skin); }, () => skin.Model.Skins.Insert(index, skin));
		return EditorResult.OK;
	}

	/// <summary>An undoable change of one property; edits of one property of one object in a gesture merge.</summary>
	public void SetProperty<T>(IEditorType item, string property, T value, Func<T> get, Action<T> set)
	{
		// The value is set before Push, and the redo closure sets it again.
		T old = get();
		set(value);
		Actions?.Push((item, property), $"Change {item.SingleName} {property}", () => set(value), () => set(old));
		ModelEditor.Active?.QueueAnimationUpdate();
	}

	/// <summary>After a transform changed: the world transforms below it follow, and the pose is updated.</summary>
	public void NotifyTransformed(IEditorType item)
	{
		// Only a bone's subtree needs invalidating; other deferred targets just queue an update.
		if (item.DeferTransformationsTo() is EditorBone bone)
			bone.InvalidateTransform();
		ModelEditor.Active?.QueueAnimationUpdate();
	}

	/// <summary>Moves an object so its origin lands on a world position.</summary>
	public void MoveItemWorldspace(IEditorType item, Vector2F world)
	{
		if (item.DeferTransformationsTo() is not { } target || !target.CanTranslate())
			return;
		Actions?.TrackTransform(target);
		// The world point is mapped into the space the translation is stored in: a bone's parent
		// space, an attachment's bone space, or left as is for other targets.
		Vector2F local = target is EditorBone bone ? bone.ParentWorld.WorldToLocal(world) : target is EditorAttachment attachment ? attachment.Slot.Bone.WorldTransform.WorldToLocal(world) : world;
		target.EditTranslationX(local.X);
		target.EditTranslationY(local.Y);
		NotifyTransformed(target);
		// Keyed as a bone translation whatever the target; PoseEdited routes it through PoseKeys
		// or the bone and slot keying.
		PoseEdited(target, KeyframeProperty.Bone_Translation);
	}

	public void RotateItem(IEditorType item, float degrees)
	{
		if (item.DeferTransformationsTo() is not { } target || !target.CanRotate())
			return;
		Actions?.TrackTransform(target);
		// The degrees are added to the local rotation.
		target.EditRotation(target.GetRotation() + degrees);
		NotifyTransformed(target);
		PoseEdited(target, KeyframeProperty.Bone_Rotation);
	}

	/// <summary>Sets the scale of every selected object that can scale to what <paramref name="scale"/> gives for it.</summary>
	public void SetSelectedScale(Func<IEditorType, Vector2F> scale)
	{
		// Several selected objects can defer to the same target, and Distinct scales each target
		// only once. ToList takes a snapshot before any edits are made.
		foreach (IEditorType target in ModelEditor.Active.SelectedObjects.Select(x => x.DeferTransformationsTo()).OfType<IEditorType>().Distinct().ToList())
		{
			if (!target.CanScale())
				continue;
			Actions?.TrackTransform(target);
			Vector2F value = scale(target);
			target.EditScaleX(value.X);
			target.EditScaleY(value.Y);
			NotifyTransformed(target);
			PoseEdited(target, KeyframeProperty.Bone_Scale);
		}
	}

	/// <summary>Bones go under another bone of their model (not their own descendant), slots under a bone, attachments into a slot.</summary>
	public bool CanReparent(IEditorType item, IEditorType? parent) => (item, parent) switch
	{
		(EditorBone bone, EditorBone to) => bone.Parent != null && to.Model == bone.Model && !IsUnder(to, bone) && bone.Parent != to,
		(EditorBone bone, null) => bone.Parent != null && bone.Parent != bone.Model.Root,
		(EditorSlot slot, EditorBone to) => to.Model == slot.GetModel() && slot.Bone != to,
		(EditorAttachment attachment, EditorSlot to) => attachment.Slot != to && attachment.GetModel() == to.GetModel(),
		_ => false,
	};

	private static bool IsUnder(EditorBone bone, EditorBone ancestor)
	{
		// Starts at the bone itself, so a bone counts as under itself and can't be made its own
		// parent.
		for (EditorBone? up = bone; up != null; up = up.Parent)
			if (up == ancestor)
				return true;
		return false;
	}

	/// <summary>Moves an object under a new parent (a bone with none goes under the root), keeping its place in the world.</summary>
	public void Reparent(IEditorType item, IEditorType? parent)
	{
		switch (item, parent)
		{
			case (EditorBone bone, _):
				// With no parent given, the bone goes under the model's root.
				EditorBone to = parent as EditorBone ?? bone.Model.Root, from = bone.Parent!;
				float worldRotation = bone.GetWorldRotation();
				var before = (bone.SetupPosition, bone.SetupRotation);
				Vector2F position = to.WorldTransform.WorldToLocal(bone.GetWorldPosition());
				// The world values are read before the move, so the bone stays where it is.
				// Example: a world rotation of 90 under a new parent at a world rotation of 30
				// gives a setup rotation of 60. Scale and shear are left unchanged.
				float rotation = worldRotation - to.GetWorldRotation();
				Record("Set parent",
					() => Move(bone, from, to, position, rotation),
					() => Move(bone, to, from, before.SetupPosition, before.SetupRotation));
				break;
			case (EditorSlot slot, EditorBone bone):
				// The slot is appended to the new bone's list, and undo appends it back at the end
				// of the old bone's list.
				EditorBone old = slot.Bone;
				Record("Set parent",
					() => { old.Slots.Remove(slot); bone.Slots.Add(slot); slot.Bone = bone; },
					() => { bone.Slots.Remove(slot); old.Slots.Add(slot); slot.Bone = old; });
				break;
			case (EditorAttachment attachment, EditorSlot into):
				EditorSlot oldSlot = attachment.Slot;
				Record("Set parent",
					() => { oldSlot.Attachments.Remove(attachment); into.Attachments.Add(attachment); attachment.Slot = into; },
					() => { into.Attachments.Remove(attachment); oldSlot.Attachments.Add(attachment); attachment.Slot = oldSlot; });
				break;
		}

		// Writes the setup pose and then resets the current pose to it. This discards any
		// current-pose differences and invalidates the moved subtree, which assigning Parent alone
		// would not do.
		static void Move(EditorBone bone, EditorBone from, EditorBone to, Vector2F position, float rotation)
		{
			from.Children.Remove(bone);
			to.Children.Add(bone);
			bone.Parent = to;
			bone.SetupPosition = position;
			bone.SetupRotation = rotation;
			bone.ResetToSetupPose();
			bone.Model.InvalidateBonesList();
		}
	}

	/// <summary>Raised with (animation, timeline, time) when a pose edit keys a new or an existing timeline.</summary>
	public event Action<EditorAnimation, EditorTimeline, double>? KeyframeCreated;
	/// <summary>
	/// Raised only through NotifyKeyframeRemoved.
	/// </summary>
	public event Action<EditorAnimation, EditorTimeline, double>? KeyframeRemoved;

	/// <summary>In animate mode, keys the edited property of an object at the playhead in the active animation.</summary>
	public void PoseEdited(IEditorType item, KeyframeProperty property)
	{
		// Nothing is keyed in setup mode or when no animation is open.
		if (ModelEditor.Active?.AnimationMode != true || ActiveAnimation is not { } animation)
			return;
		// The animation is tracked before any timeline is created or keyed.
		Actions?.TrackAnimation(animation);
		double time = Timeline.GetPlayhead();
		// PoseKeys takes precedence over the bone and slot cases. For other types the result is
		// null, so no event is raised, but the pose is still updated.
		EditorTimeline? timeline = PoseKeys.Handles(property)
			? PoseKeys.Insert(animation, item, property, time, out _)
			: item is EditorBone bone ? KeyBone(animation, bone, property, time)
			: item is EditorSlot slot ? KeySlot(animation, slot, property, time) : null;
		if (timeline != null)
			KeyframeCreated?.Invoke(animation, timeline, time);
		NotifyAnimationEdited(animation);
	}

	private static EditorTimeline? KeyBone(EditorAnimation animation, EditorBone bone, KeyframeProperty property, double time)
	{
		// One timeline per bone for each timeline type. A missing one is created and appended to
		// the animation.
		T Find<T>() where T : EditorTimeline, IBoneTimeline, new()
		{
			if (animation.Timelines.OfType<T>().FirstOrDefault(t => t.Bone == bone) is { } found)
				return found;
			T created = new() { Bone = bone };
			animation.Timelines.Add(created);
			return created;
		}
		switch (property)
		{
			// The key takes the current pose value, so the edit has to be applied before
			// PoseEdited is called.
			case KeyframeProperty.Bone_Translation: { var t = Find<TranslateTimeline>(); t.InsertKeyframe(time, bone.Position); return t; }
			case KeyframeProperty.Bone_Rotation: { var t = Find<RotationTimeline>(); t.InsertKeyframe(time, bone.Rotation); return t; }
			case KeyframeProperty.Bone_Scale: { var t = Find<ScaleTimeline>(); t.InsertKeyframe(time, bone.Scale); return t; }
			case KeyframeProperty.Bone_Shear: { var t = Find<ShearTimeline>(); t.InsertKeyframe(time, bone.Shear); return t; }
			default: return null;
		}
	}

	/// <summary>Keys a slot's shown attachment, or its colour: light and dark with tint black, RGB and
	/// alpha apart when the animation separates them, else as one colour.</summary>
	private static EditorTimeline? KeySlot(EditorAnimation animation, EditorSlot slot, KeyframeProperty property, double time)
	{
		T Find<T>() where T : EditorTimeline, ISlotTimeline, new()
		{
			if (animation.Timelines.OfType<T>().FirstOrDefault(t => t.Slot == slot) is { } found)
				return found;
			T created = new() { Slot = slot };
			animation.Timelines.Add(created);
			return created;
		}
		switch (property)
		{
			// Keys whatever attachment is shown, which can be none.
			case KeyframeProperty.Slot_Attachment: { var t = Find<ActiveAttachmentTimeline>(); t.InsertKeyframe(time, slot.ActiveAttachment!); return t; }
			// Tint black is checked first, so a tinted slot gets a two-colour key even when its
			// colours are separated.
			case KeyframeProperty.Slot_Color when slot.TintBlack: { var t = Find<SlotTwoColorTimeline>(); t.InsertKeyframe(time, slot.Color); return t; }
			case KeyframeProperty.Slot_Color when animation.SeparatedColors.Contains(slot):
				// Both separate timelines are keyed, but only the RGB one is returned, so
				// KeyframeCreated reports that one.
				Find<SlotColorAlphaTimeline>().InsertKeyframe(time, slot.Color);
				{ var t = Find<SlotColorRGBTimeline>(); t.InsertKeyframe(time, slot.Color); return t; }
			case KeyframeProperty.Slot_Color: { var t = Find<SlotColorTimeline>(); t.InsertKeyframe(time, slot.Color); return t; }
			default: return null;
		}
	}

	/// <summary>The views listen to the file's playhead and key events once: a file that replaces this one takes them over, stopped at frame 0.</summary>
	public void HandListenersTo(EditorFile next)
	{
		(next.Timeline, next.KeyframeCreated, next.KeyframeRemoved) = (Timeline, KeyframeCreated, KeyframeRemoved);
		(Timeline.PlayDirection, Timeline.LoopStart, Timeline.LoopEnd) = (0, null, null);
		// The timeline object is now shared with the next file, so stopping it, clearing the loop
		// and going to frame 0 apply to the file that takes over.
		Timeline.SetFrame(0);
	}

	public void NotifyKeyframeRemoved(EditorAnimation animation, EditorTimeline timeline, double time) => KeyframeRemoved?.Invoke(animation, timeline, time);

	/// <summary>After an animation's keys changed: the pose is applied again.</summary>
	public void NotifyAnimationEdited(EditorAnimation animation) => ModelEditor.Active?.QueueAnimationUpdate();
	/// <summary>
	/// The arguments are not used; both methods only queue an update.
	/// </summary>
	public void NotifySeparated(EditorBone bone, KeyframeProperty property, bool separated) => ModelEditor.Active?.QueueAnimationUpdate();
	public void NotifyColorSeparated(EditorSlot slot, bool separated) => ModelEditor.Active?.QueueAnimationUpdate();

	public static string UniqueConstraintName(EditorModel model, string name) => UniqueName(name, n => model.GetAllConstraints().Any(c => c.Name == n));

	/// <summary>
	/// Any constraint that is neither IK nor Transform goes into the path list.
	/// </summary>
	private static IList ListOf(EditorConstraint constraint) => constraint switch
	{
		EditorIkConstraint => constraint.Model.IkConstraints,
		EditorTransformConstraint => constraint.Model.TransformConstraints,
		_ => constraint.Model.PathConstraints,
	};

	public void AddConstraint(EditorConstraint constraint)
	{
		IList list = ListOf(constraint);
		Record("New constraint",
			() => { list.Add(constraint); ModelEditor.Active?.QueueAnimationUpdate(); },
			() => { list.Remove(constraint); ModelEditor.Active?.UnselectObject(constraint); ModelEditor.Active?.QueueAnimationUpdate(); });
	}

	public EditorResult RenameConstraint(EditorConstraint constraint, string name) => SetName(constraint, name, () => constraint.Name, x => constraint.Name = x);

	public EditorResult RemoveConstraint(EditorConstraint constraint)
	{
		IList list = ListOf(constraint);
		int index = list.IndexOf(constraint);
		// The skins are captured before removal. Undo appends the constraint back at the end of
		// each skin's list.
		List<EditorSkin> skins = [.. constraint.Model.Skins.Where(s => s.Constraints.Contains(constraint))];
		Record("Delete constraint",
			() => { list.Remove(constraint); skins.ForEach(s => s.Constraints.Remove(constraint)); ModelEditor.Active?.UnselectObject(constraint); },
			() => { list.Insert(index, constraint); skins.ForEach(s => s.Constraints.Add(constraint)); });
		return EditorResult.OK;
	}

	/// <summary>Moves a constraint to a place in the solve order, shifting the others.</summary>
	public void SetConstraintOrder(EditorConstraint constraint, int order)
	{
		List<EditorConstraint> sorted = [.. constraint.Model.GetAllConstraints().OrderBy(c => c.Order)];
		(EditorConstraint Constraint, int Order)[] before = [.. sorted.Select(c => (c, c.Order))];
		sorted.Remove(constraint);
		// The clamp puts out-of-range targets at either end. Example: with five constraints and an
		// order of 10, four remain after removal, so the constraint becomes last. Redo then
		// numbers every constraint 0 to n-1.
		sorted.Insert(Math.Clamp(order, 0, sorted.Count), constraint);
		Record("Constraint order",
			() => { for (int i = 0; i < sorted.Count; i++) sorted[i].Order = i; },
			() => { foreach (var (c, o) in before) c.Order = o; });
		ModelEditor.Active?.QueueAnimationUpdate();
	}

	public EditorReturnResult<EditorEvent> AddEvent(EditorModel model)
	{
		EditorEvent e = new() { Model = model, Name = UniqueName("event", n => model.Events.Any(x => x.Name == n)) };
		// The event's current values are taken from its setup values before it is added.
		e.ResetToSetupPose();
		Record("New event", () => model.Events.Add(e), () => { model.Events.Remove(e); ModelEditor.Active?.UnselectObject(e); });
		return e;
	}

	public EditorResult RenameEvent(EditorEvent e, string name) => SetName(e, name, () => e.Name, x => e.Name = x);

	public EditorResult RemoveEvent(EditorEvent e)
	{
		int index = e.Model.Events.IndexOf(e);
		Record("Delete event", () => { e.Model.Events.Remove(e); ModelEditor.Active?.UnselectObject(e); }, () => e.Model.Events.Insert(index, e));
		return EditorResult.OK;
	}

	/// <summary>Bakes the attachment's placement into its vertices, leaving it at the bone's origin unturned and unscaled.</summary>
	public void FreezeVertexAttachment(EditorVertexAttachment attachment)
	{
		// The vertices are rewritten after TrackMesh and outside Record; only the placement reset
		// goes through Record. Example: a placement at (10, 0) with scale 2 and no rotation moves
		// a vertex at (5, 0) to (20, 0).
		Actions?.TrackMesh(attachment);
		var placement = (attachment.Position, attachment.Rotation, attachment.Scale);
		Transformation local = Transformation.CalculateWorldTransformation(placement.Position, placement.Rotation, placement.Scale, Vector2F.Zero, TransformMode.Normal);
		foreach (EditorVertex vertex in attachment.GetVertices())
		{
			Vector2F p = local.LocalToWorld(vertex.X, vertex.Y);
			(vertex.X, vertex.Y) = (p.X, p.Y);
		}
		Record("Freeze attachment",
			() => (attachment.Position, attachment.Rotation, attachment.Scale) = (Vector2F.Zero, 0, new(1, 1)),
			() => (attachment.Position, attachment.Rotation, attachment.Scale) = placement);
		// Called after the placement has been reset, so cached data is rebuilt from the baked
		// vertices.
		attachment.Invalidate();
	}

	/// <summary>Runs a path the other way: its knots (handle, point, handle) in reverse order.</summary>
	public void ReversePath(EditorPathAttachment path)
	{
		Actions?.TrackMesh(path);
		// Reversing the whole list also swaps each knot's two handles. Example: [h1a, p1, h1b,
		// h2a, p2, h2b] becomes [h2b, p2, h2a, h1b, p1, h1a]. The cached lengths are then cleared.
		path.ShapeEdges.Reverse();
		path.Lengths.Clear();
		path.Invalidate();
	}

	/// <summary>Every animation folder of a model: those made empty and every folder an animation's path runs through.</summary>
	public IEnumerable<string> AnimationFolderPaths(EditorModel model)
	{
		HashSet<string> paths = [.. model.AnimationFolders];
		foreach (EditorAnimation animation in model.Animations)
			for (string folder = AnimationFolder.Parent(animation.Name); folder.Length > 0; folder = AnimationFolder.Parent(folder))
				paths.Add(folder);
		return paths;
	}

	public EditorReturnResult<EditorAnimation> AddAnimation(EditorModel model, string path)
	{
		// Only the last segment has to be non-blank. Duplicates are checked against the full path.
		if (string.IsNullOrWhiteSpace(AnimationFolder.Leaf(path)))
			return new(null!, "The name can't be empty.");
		if (model.Animations.Any(x => x.Name == path))
			return new(null!, $"An animation named '{path}' already exists.");
		EditorAnimation animation = new() { Name = path, Model = model };
		Record("New animation", () => model.Animations.Add(animation), () => { model.Animations.Remove(animation); ModelEditor.Active?.UnselectObject(animation); });
		return animation;
	}

	public EditorResult AddAnimationFolder(EditorModel model, string path)
	{
		if (string.IsNullOrWhiteSpace(AnimationFolder.Leaf(path)))
			return new EditorResult("The name can't be empty.");
		// Checked against every folder, including those that exist only through animation paths.
		if (AnimationFolderPaths(model).Contains(path))
			return new EditorResult($"A folder named '{path}' already exists.");
		Record("New folder", () => model.AnimationFolders.Add(path), () => model.AnimationFolders.Remove(path));
		return EditorResult.OK;
	}

	/// <summary>Renames a folder, moving the animations and folders inside it along.</summary>
	public EditorResult RenameAnimationFolder(EditorModel model, string path, string name)
	{
		// The renamed folder keeps the same parent and changes only its last segment.
		string renamed = AnimationFolder.Join(AnimationFolder.Parent(path), name);
		if (string.IsNullOrWhiteSpace(name) || name.Contains('/'))
			return new EditorResult("The name can't be empty or hold '/'.");
		if (AnimationFolderPaths(model).Contains(renamed))
			return new EditorResult($"A folder named '{renamed}' already exists.");
		// Matches the folder itself or a path under it, so "walk" doesn't catch "walker". Example:
		// from "walk" to "run", "walk/fast" becomes "run/fast".
		string Move(string p, string from, string to) => p == from ? to : p.StartsWith(from + "/") ? to + p[from.Length..] : p;
		void Rename(string from, string to)
		{
			foreach (EditorAnimation animation in model.Animations) animation.Name = Move(animation.Name, from, to);
			for (int i = 0; i < model.AnimationFolders.Count; i++) model.AnimationFolders[i] = Move(model.AnimationFolders[i], from, to);
		}
		// Undo runs the same rename in the opposite direction.
		Record("Rename folder", () => Rename(path, renamed), () => Rename(renamed, path));
		return EditorResult.OK;
	}
}
