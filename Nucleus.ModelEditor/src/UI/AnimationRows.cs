using Nucleus.Common.Types;
using Nucleus.Data;
using Nucleus.Extensions;
using Nucleus.FileSystem;
using Nucleus.ModelEditor.Files;
using Nucleus.Models;

namespace Nucleus.ModelEditor.UI
{

	/// <summary>
	/// Provides the animation timeline rows for the UI timeline panel.
	/// </summary>
	public class AnimationRows
	{
		// ---------------------------------------------------------------------
		// State
		// ---------------------------------------------------------------------

		private readonly List<TimelineRow> all = new List<TimelineRow>();
		private readonly List<TimelineRow> shown = new List<TimelineRow>();
		private readonly HashSet<IEditorType> collapsed = new HashSet<IEditorType>();

		/// <summary>
		/// The group order set by dragging, persistent across rebuilds.
		/// </summary>
		private readonly List<IEditorType> groupOrder = new List<IEditorType>();

		/// <summary>
		/// When <c>true</c> (default) and objects are selected, the rows without an
		/// owning object (events, draw order) are hidden, unless the rows are locked or
		/// an event is selected.
		/// </summary>
		public bool HideOtherRowsOnSelection { get; init; } = true;
		private readonly List<IEditorType> lockedGroups = new List<IEditorType>();
		private bool dirty = true;
		private int builtTimelines = -1;
		private EditorAnimation? builtFor;

		public static KeyEdit.Clip? Clipboard { get; private set; }

		/// <summary>
		/// <c>true</c> while the animation follows a lock instead of the live selection.
		/// </summary>
		public bool Locked { get; private set; }

		/// <summary>
		/// Increments whenever the rows are rebuilt, so renderers can cache
		/// per-rebuild state instead of redoing it.
		/// </summary>
		public int Version { get; private set; }

		/// <summary>
		/// The rows to draw, following expand/collapse state.
		/// </summary>
		public IReadOnlyList<TimelineRow> Shown { get { Refresh(); return shown; } }
		/// <summary>
		/// Every row, including rows hidden by a collapsed group. Rows are recreated by
		/// each rebuild, so keep only the <c>Owner</c>, never the row itself.
		/// </summary>
		public IReadOnlyList<TimelineRow> All { get { Refresh(); return all; } }

		/// <summary>
		/// Rebuilds on the next <see cref="Refresh"/>, e.g. after a key add or remove.
		/// </summary>
		public void MarkDirty() { this.dirty = true; }

		public int IndexOf(TimelineRow row) { Refresh(); return this.shown.IndexOf(row); }

		/// <summary>
		/// Stops following the selection and shows the current selection's timelines for
		/// editing until unlocked.
		/// </summary>
		public void SetLocked(bool locked)
		{
			this.Locked = locked;
			this.lockedGroups.Clear();
			if (locked)
				this.lockedGroups.AddRange(GroupsFor(ModelEditor.Active.File.ActiveAnimation, false));
			this.dirty = true;
		}

		/// <summary>
		/// Re-captures the locked groups from the live selection. A no-op when unlocked.
		/// </summary>
		public void RefreshLocked()
		{
			if (!this.Locked)
				return;
			this.lockedGroups.Clear();
			this.lockedGroups.AddRange(GroupsFor(ModelEditor.Active.File.ActiveAnimation, false));
			this.dirty = true;
		}

		/// <summary>
		/// Selects the objects owning the locked groups, so editing the animation can move
		/// the bones through the standard manipulators.
		/// </summary>
		public void SelectLockedBones()
		{
			if (!this.Locked || this.lockedGroups.Count == 0)
				return;
			// Clears first so the selection becomes exactly the locked groups, not a union with
			// what was selected.
			ModelEditor.Active.UnselectAllObjects();
			ModelEditor.Active.SelectObjects(this.lockedGroups.ToArray());
		}

		public void ToggleCollapsed(IEditorType owner)
		{
			if (!this.collapsed.Remove(owner))
				this.collapsed.Add(owner);
			this.dirty = true;
		}

		public bool IsCollapsed(IEditorType owner) => this.collapsed.Contains(owner);

		/// <summary>
		/// Moves a group within the group order by dragging. <paramref name="toGroupIndex"/>
		/// is a position among the group rows, not raw timeline indexes.
		/// </summary>
		public void MoveGroup(IEditorType owner, int toGroupIndex)
		{
			List<IEditorType> order = new List<IEditorType>();
			// Rebuilds the order from the group rows currently shown, so the index matches what
			// the user sees rather than every group.
			foreach (TimelineRow r in this.shown)
				if (r.Kind == RowKind.Group)
					order.Add(r.Owner!);
			order.Remove(owner);
			// Clamping lets a drop past either end land first or last instead of throwing.
			order.Insert(Math.Clamp(toGroupIndex, 0, order.Count), owner);
			// The shown groups move to the front of the persistent order in their new sequence;
			// groups not shown keep their relative order behind them.
			this.groupOrder.RemoveAll(order.Contains);
			this.groupOrder.InsertRange(0, order);
			this.dirty = true;
		}

		// ---------------------------------------------------------------------
		// Grouping
		// ---------------------------------------------------------------------

		/// <summary>
		/// Gets the group a selected object belongs to, or <c>null</c> when it has none.
		/// </summary>
		private static IEditorType? GroupOf(IEditorType item)
		{
			return item switch
			{
				EditorBone bone => bone,
				EditorSlot slot => slot.Bone,
				EditorAttachment attachment => attachment.Slot?.Bone,
				EditorConstraint constraint => (IEditorType) constraint,
				_ => null
			};
		}

		/// <summary>
		/// Gets the object a timeline animates, or <c>null</c> for timelines with no
		/// owning object (e.g. events, draw order).
		/// </summary>
		private static IEditorType? GroupOf(EditorTimeline timeline)
		{
			if (timeline is IBoneTimeline bone)
				return bone.Bone;
			if (timeline is ISlotTimeline slot)
				return slot.Slot.Bone;
			// Falls back to constraint timelines; anything else (events, draw order) gives null.
			return ConstraintTimelines.ConstraintOf(timeline);
		}

		/// <summary>
		/// The groups to show: the locked groups while locked (when
		/// <paramref name="useLock"/> is set), otherwise the selection's groups, or every
		/// keyed group when nothing with a group is selected.
		/// </summary>
		private List<IEditorType> GroupsFor(EditorAnimation? animation, bool useLock)
		{
			if (animation == null)
				return new List<IEditorType>();
			// A copy, so callers can change the result without touching the lock.
			if (useLock && this.Locked)
				return this.lockedGroups.ToList();
			// Selection order, mapped to the owning groups.
			List<IEditorType> result = new List<IEditorType>();
			foreach (IEditorType selected in ModelEditor.Active.SelectedObjects)
			{
				IEditorType? owner = GroupOf(selected);
				// Several selected items can map to the same bone (a bone and its slots); each
				// group is listed once, in first-seen order.
				if (owner != null && result.Contains(owner) == false)
					result.Add(owner);
			}
			if (result.Count > 0)
				return result;
			// With nothing grouped selected, show every group that still has keys.
			HashSet<IEditorType> referenced = new HashSet<IEditorType>();
			foreach (EditorTimeline timeline in animation.Timelines)
			{
				IEditorType? owner = GroupOf(timeline);
				if (owner != null && HasKeys(timeline))
					referenced.Add(owner);
			}
			// Bones in model order...
			foreach (EditorBone bone in animation.Model.GetAllBones())
				if (referenced.Contains(bone))
					result.Add(bone);
			// ...then the constraints, sorted by their order.
			List<EditorConstraint> constraints = new List<EditorConstraint>();
			foreach (IEditorType owner in referenced)
			{
				if (owner is not EditorConstraint c)
					continue;
				int index = constraints.Count;
				// Insertion sort by Order; equal Orders keep the hash set's enumeration order.
				while (index > 0 && constraints[index - 1].Order > c.Order)
					index--;
				constraints.Insert(index, c);
			}
			result.AddRange(constraints);
			return result;
		}

		/// <summary>
		/// <c>true</c> while the animation follows the selection rather than a lock.
		/// </summary>
		public bool FollowingSelection => !this.Locked && ModelEditor.Active.SelectedObjects.Any(x => GroupOf(x) != null);

		private static bool HasKeys(EditorTimeline timeline)
		{
			// A timeline without keys on its first curve gets no row.
			return timeline.KeyCurves[0].Count > 0;
		}
		// ---------------------------------------------------------------------
		// Labels and ordering
		// ---------------------------------------------------------------------

		/// <summary>
		/// Orders the timelines within a group: rotate, translate, scale, shear, then
		/// attachment, color, deform; anything else last.
		/// </summary>
		private static int Rank(EditorTimeline timeline)
		{
			return timeline switch
			{
				RotationTimeline => 0,
				TranslateTimeline => 1,
				TranslateXTimeline => 2,
				TranslateYTimeline => 3,
				ScaleTimeline => 4,
				ScaleXTimeline => 5,
				ScaleYTimeline => 6,
				ShearTimeline => 7,
				ShearXTimeline => 8,
				ShearYTimeline => 9,
				ActiveAttachmentTimeline => 10,
				SlotColorTimeline => 11,
				SlotColorRGBTimeline => 11,
				SlotColorAlphaTimeline => 11,
				SlotTwoColorTimeline => 11,
				DeformTimeline => 12,
				_ => 20
			};
		}

		/// <summary>
		/// A timeline's display name, icon, underlying property, and owning object.
		/// </summary>
		public static (string Name, string Icon, KeyframeProperty? Property, IEditorType? Owner) Describe(EditorTimeline timeline)
		{
			return timeline switch
			{
				RotationTimeline t => ("Rotate", "models/rotate_color.png", KeyframeProperty.Bone_Rotation, t.Bone),
				TranslateTimeline t => ("Translate", "models/translate_color.png", KeyframeProperty.Bone_Translation, t.Bone),
				TranslateXTimeline t => ("Translate X", "models/translate_color_x.png", KeyframeProperty.Bone_Translation, t.Bone),
				TranslateYTimeline t => ("Translate Y", "models/translate_color_y.png", KeyframeProperty.Bone_Translation, t.Bone),
				ScaleTimeline t => ("Scale", "models/scale_color.png", KeyframeProperty.Bone_Scale, t.Bone),
				ScaleXTimeline t => ("Scale X", "models/scale_color_x.png", KeyframeProperty.Bone_Scale, t.Bone),
				ScaleYTimeline t => ("Scale Y", "models/scale_color_y.png", KeyframeProperty.Bone_Scale, t.Bone),
				ShearTimeline t => ("Shear", "models/shear_color.png", KeyframeProperty.Bone_Shear, t.Bone),
				ShearXTimeline t => ("Shear X", "models/shear_color_x.png", KeyframeProperty.Bone_Shear, t.Bone),
				ShearYTimeline t => ("Shear Y", "models/shear_color_y.png", KeyframeProperty.Bone_Shear, t.Bone),
				ActiveAttachmentTimeline t => ("Attachment: " + t.Slot.Name, "models/paperclip.png", KeyframeProperty.Slot_Attachment, t.Slot),
				SlotColorTimeline t => ("Color: " + t.Slot.Name, "models/rgba.png", KeyframeProperty.Slot_Color, t.Slot),
				SlotColorRGBTimeline t => ("RGB: " + t.Slot.Name, "models/rgba.png", KeyframeProperty.Slot_Color, t.Slot),
				SlotColorAlphaTimeline t => ("Alpha: " + t.Slot.Name, "models/rgba.png", KeyframeProperty.Slot_Color, t.Slot),
				SlotTwoColorTimeline t => ("Color: " + t.Slot.Name, "models/rgba.png", KeyframeProperty.Slot_Color, t.Slot),
				DeformTimeline t => ("Deform: " + (t.Attachment?.Name ?? t.Slot.Name), "models/deform.png", null, t.Attachment),
				EventTimeline => ("Events", "models/event.png", null, null),
				DrawOrderTimeline => ("Draw Order", "models/draworder.png", null, null),
				_ => ConstraintTimelines.ConstraintOf(timeline) is { } c
					? (ConstraintTimelines.Label(timeline), c.EditorIcon, null, (IEditorType) c)
					: (timeline.GetType().Name, "models/keyframe.png", null, null)
			};
		}

		/// <summary>
		/// Orders a group's timelines by slot index first (timelines without a slot
		/// first), then by kind.
		/// </summary>
		private static List<EditorTimeline> SortTimelines(List<EditorTimeline> timelines, EditorBone? bone)
		{
			List<EditorTimeline> result = new List<EditorTimeline>();
			List<int> slots = new List<int>();
			List<int> ranks = new List<int>();
			foreach (EditorTimeline timeline in timelines)
			{
				// Slot timelines are placed by their slot's index on the bone; non-slot timelines
				// use -1 so they sort before every slot. A slot not found on the bone also gets
				// -1.
				int slot = timeline is ISlotTimeline s && bone != null ? bone.Slots.IndexOf(s.Slot) : -1;
				int rank = Rank(timeline);
				int index = result.Count;
				// Insertion from the back with strict greater-than keeps equal (slot, rank) pairs
				// in their input order.
				while (index > 0 && (slots[index - 1] > slot || (slots[index - 1] == slot && ranks[index - 1] > rank)))
					index--;
				result.Insert(index, timeline);
				slots.Insert(index, slot);
				ranks.Insert(index, rank);
			}
			return result;
		}

		// ---------------------------------------------------------------------
		// Rebuild
		// ---------------------------------------------------------------------

		private static TimelineRow PropertyRow(EditorTimeline timeline, TimelineRow? parent)
		{
			(string name, string icon, KeyframeProperty? property, IEditorType? owner) = Describe(timeline);
			TimelineRow row = new TimelineRow
			{
				Kind = RowKind.Property,
				Name = name,
				Icon = icon,
				Property = property,
				Owner = owner,
				Timeline = timeline,
				Curves = timeline.KeyCurves,
				Parent = parent,
			};
			// Overview children are added here for ungrouped rows, and by Refresh directly for
			// group rows.
			parent?.Children.Add(row);
			return row;
		}

		public void Refresh()
		{
			EditorAnimation? animation = ModelEditor.Active.File.ActiveAnimation;
			// Outside animation mode the panel is built as if no animation were active, so all
			// rows are cleared.
			if (ModelEditor.Active.AnimationMode == false)
				animation = null;
			// -1 stands for "no animation", so switching between no animation and an empty one
			// still differs from an animation with zero timelines.
			int timelines = animation?.Timelines.Count ?? -1;
			// Rebuilds only when something changed: an explicit MarkDirty, a different active
			// animation, or a timeline count change (e.g. a timeline added by keying). Key edits
			// that keep the count need MarkDirty.
			if (this.dirty == false && ReferenceEquals(animation, this.builtFor) && timelines == this.builtTimelines)
				return;
			this.dirty = false;
			this.builtFor = animation;
			this.builtTimelines = timelines;
			// Bumped before the early return below, so clearing the rows for a null animation also
			// counts as a rebuild.
			this.Version++;
			this.all.Clear();
			this.shown.Clear();
			if (animation == null)
				return;
			Dictionary<IEditorType, List<EditorTimeline>> byGroup = new Dictionary<IEditorType, List<EditorTimeline>>();
			List<EditorTimeline> ungrouped = new List<EditorTimeline>();
			foreach (EditorTimeline timeline in animation.Timelines)
			{
				if (HasKeys(timeline) == false)
					continue;
				IEditorType? owner = GroupOf(timeline);
				if (owner != null)
				{
					if (byGroup.TryGetValue(owner, out List<EditorTimeline>? list) == false)
						byGroup[owner] = list = new List<EditorTimeline>();
					list.Add(timeline);
				}
				else
				{
					ungrouped.Add(timeline);
				}
			}
			// Overview row.
			TimelineRow overview = new TimelineRow { Kind = RowKind.Overview, Name = animation.Name, Owner = animation };
			this.all.Add(overview);
			this.shown.Add(overview);
			// Group rows: groups in the persistent order first, then the rest in
			// their own order.
			List<IEditorType> groups = GroupsFor(animation, true);
			List<IEditorType> ordered = new List<IEditorType>();
			// Dragged groups keep their dragged position; groups never dragged follow in the order
			// GroupsFor returns.
			foreach (IEditorType item in this.groupOrder)
				if (groups.Contains(item))
					ordered.Add(item);
			foreach (IEditorType item in groups)
				if (this.groupOrder.Contains(item) == false)
					ordered.Add(item);
			bool hideOthers = this.HideOtherRowsOnSelection && ModelEditor.Active.SelectedObjectsCount > 0;
			foreach (IEditorType owner in ordered)
			{
				// A group can be listed with no keyed timelines (e.g. a selected bone with no
				// keys); it still gets a header row, just with no children.
				byGroup.TryGetValue(owner, out List<EditorTimeline>? timelinesOfGroup);
				TimelineRow group = new TimelineRow { Kind = RowKind.Group, Owner = owner, Parent = overview, Name = owner.GetName(), Icon = owner is EditorConstraint c ? c.EditorIcon : "models/bone.png" };
				overview.Children.Add(group);
				this.all.Add(group);
				this.shown.Add(group);
				if (timelinesOfGroup == null)
					continue;
				EditorBone? editorBone = owner as EditorBone;
				List<EditorTimeline> sortedTimelines = SortTimelines(timelinesOfGroup, editorBone);
				foreach (EditorTimeline timeline in sortedTimelines)
				{
					TimelineRow property = PropertyRow(timeline, group);
					// Every property row goes into all...
					this.all.Add(property);
					// ...but is only shown while its group is expanded.
					if (this.collapsed.Contains(owner) == false)
						this.shown.Add(property);
				}
			}
			// Ungrouped last. Draw-order timelines go below events.
			IEnumerable<EditorTimeline> sortedUngrouped = ungrouped.OrderBy(t => t is DrawOrderTimeline ? 1 : 0);
			
			foreach (EditorTimeline timeline in sortedUngrouped)
			{
				bool isEvent = timeline is EventTimeline && ModelEditor.Active.SelectedObjects.Any(x => x is EditorEvent);
				// Ungrouped rows are hidden while something is selected, except an event timeline
				// when an event is selected, or any ungrouped row while locked.
				if(hideOthers == true && (!isEvent && this.Locked == false))
					continue;
				TimelineRow row = PropertyRow(timeline, overview);
				this.all.Add(row);
				this.shown.Add(row);
			}
		}

		public IEnumerable<TimelineRow> PropertiesUnder(TimelineRow row)
		{
			switch (row.Kind)
			{
				case RowKind.Property:
					yield return row;
					break;
				case RowKind.Group:
					foreach (TimelineRow child in row.Children)
						yield return child;
					break;
				case RowKind.Overview:
					// Walks all, not shown, so collapsed groups still contribute their keys to the
					// overview.
					foreach (TimelineRow property in this.all)
						if (property.Kind == RowKind.Property)
							yield return property;
					break;
			}
		}
		/// <summary>
		/// The keyframes at <paramref name="index"/> across a row's curves, taken from
		/// every curve that holds as many keys as the row.
		/// </summary>
		public static IEnumerable<IKeyframe> KeyGroup(TimelineRow row, int index)
		{
			int count = row.KeyCount;
			foreach (IFCurve curve in row.Curves)
				if (curve.Count == count)
					yield return curve.KeyAt(index);
		}

		public static bool IsKeySelected(TimelineRow row, int index)
		{
			int count = row.KeyCount;
			foreach (IFCurve curve in row.Curves)
				if (curve.Count == count && ModelEditor.Active.IsKeyframeSelected(curve.KeyAt(index)))
					return true;
			return false;
		}
		public IEnumerable<IKeyframe> KeysAt(TimelineRow row, double time)
		{
			foreach (TimelineRow property in PropertiesUnder(row))
			{
				IFCurve curve = property.Curves[0];
				// Times come from the first curve's keys.
				for (int i = 0; i < curve.Count; i++)
				{
					// Times within 1e-5 count as the same key, matching the mark merging
					// tolerance.
					if (Math.Abs(curve.KeyAt(i).GetTime() - time) > 1e-5)
						continue;
					foreach (IKeyframe k in KeyGroup(property, i))
						yield return k;
				}
			}
		}

		public IEnumerable<IKeyframe> KeysOf(TimelineRow row)
		{
			foreach (TimelineRow property in PropertiesUnder(row))
			{
				for (int i = 0; i < property.KeyCount; i++)
					foreach (IKeyframe k in KeyGroup(property, i))
						yield return k;
			}
		}

		/// <summary>
		/// Timelines that hold at least one selected keyframe.
		/// </summary>
		public List<EditorTimeline> SelectedTimelines()
		{
			List<EditorTimeline> list = new List<EditorTimeline>();
			// Uses the static animation property, so this reads the file's active animation even
			// outside animation mode.
			if (animation == null || ModelEditor.Active.KeyframesSelected == false)
				return list;
			foreach (EditorTimeline timeline in animation.Timelines)
			{
				foreach (IFCurve curve in timeline.KeyCurves)
				{
					bool anySelected = false;
					for (int i = 0; i < curve.Count && anySelected == false; i++)
						anySelected = ModelEditor.Active.IsKeyframeSelected(curve.KeyAt(i));
					if (anySelected)
					{
						list.Add(timeline);
						break;
					}
				}
			}
			return list;
		}

		// ---------------------------------------------------------------------
		// Key selection
		// ---------------------------------------------------------------------

		/// <summary>
		/// <c>true</c> when any keyframe of the key is selected.
		/// </summary>
		public static bool IsSelected(KeyEdit.Key key) => key.Keyframes.Any(ModelEditor.Active.IsKeyframeSelected);

		public static void Select(IEnumerable<KeyEdit.Key> keys, bool additive = false)
		{
			List<IKeyframe> keyframes = new List<IKeyframe>();
			foreach (KeyEdit.Key key in keys)
				keyframes.AddRange(key.Keyframes);
			ModelEditor.Active.SelectKeyframes(keyframes, additive);
		}

		// ---------------------------------------------------------------------
		// Key marks
		// ---------------------------------------------------------------------

		private readonly List<(double Time, Color Color, bool Selected)> merge = new List<(double Time, Color Color, bool Selected)>();

		public static readonly Color MULTIPLE_KEY_COLOR = new Color(235, 235, 235);

		/// <summary>
		/// Rebuilds the marks on every row: property rows take their own keys, group
		/// rows merge the keys of every animated property at the same time into one
		/// mark.
		/// </summary>
		public void ComputeMarks()
		{
			// Property rows mark the times of their first curve's keys.
			foreach (TimelineRow row in this.all)
			{
				row.Marks.Clear();
				if (row.Kind != RowKind.Property)
					continue;
				IFCurve curve = row.Curves[0];
				Color color = row.Timeline.Color;
				for (int i = 0; i < curve.Count; i++)
					row.Marks.Add(new KeyMark { Time = curve.KeyAt(i).GetTime(), Color = color, Selected = IsKeySelected(row, i), Count = 1 });
			}
			foreach (TimelineRow group in this.all)
			{
				if (group.Kind == RowKind.Property)
					continue;
				// The shared buffer is reused across groups to avoid allocating per row.
				this.merge.Clear();
				foreach (TimelineRow property in PropertiesUnder(group))
					foreach (KeyMark mark in property.Marks)
						this.merge.Add((mark.Time, mark.Color, mark.Selected));
				//sort so times that now fall on the same frame are adjacent
				this.merge.Sort((a, b) => a.Time.CompareTo(b.Time));
				// An expanded group marks only the times where several of its
				// properties share a key.
				int minCount = group.Kind == RowKind.Group && this.collapsed.Contains(group.Owner!) == false ? 2 : 1;
				int count = 0;
				for (int i = 0; i < this.merge.Count; i = count)
				{
					count = i + 1;
					// Compares to the first time of the run, not the previous one, so a run spans
					// at most 1e-5 from its start. E.g. 0, 0.000006 and 0.000012: the third starts
					// a new run.
					while (count < this.merge.Count && this.merge[count].Time - this.merge[i].Time <= 1e-5)
						count++;
					Color color = this.merge[i].Color;
					bool multiple = false;
					bool selected = true;
					for (int j = i; j < count; j++)
					{
						// Mixed colours in one run are drawn with the neutral MULTIPLE_KEY_COLOR.
						multiple |= this.merge[j].Color != color;
						// A merged mark is selected only when every merged key is.
						selected &= this.merge[j].Selected;
					}
					if (count - i >= minCount)
						group.Marks.Add(new KeyMark { Time = this.merge[i].Time, Color = multiple ? MULTIPLE_KEY_COLOR : color, Selected = selected, Count = count - i });
				}
			}
		}
		// ---------------------------------------------------------------------
		// Keyframe actions
		// ---------------------------------------------------------------------

		private static EditorAnimation? animation => ModelEditor.Active.File.ActiveAnimation;

		/// <summary>
		/// Deletes every keyframe set flagged selected.
		/// </summary>
		public void DeleteSelected()
		{
			if (animation == null || ModelEditor.Active.KeyframesSelected == false)
				return;
			// The edit covers only timelines with a selected key; the true flag is passed here and
			// to Paste, but not to copy.
			KeyEdit edit = new KeyEdit(animation, SelectedTimelines(), true);
			// Keys are gathered first and removed afterwards, so edit.Keys is not changed while it
			// is enumerated.
			List<KeyEdit.Key> doomed = new List<KeyEdit.Key>();
			foreach (KeyEdit.Key key in edit.Keys)
				if (IsSelected(key))
					doomed.Add(key);
			foreach (KeyEdit.Key key in doomed)
				edit.Remove(key);
			edit.Finish();
			ModelEditor.Active.UnselectAllKeyframes();
			this.dirty = true;
		}

		public void CopySelected()
		{
			if (animation == null || ModelEditor.Active.KeyframesSelected == false)
				return;
			KeyEdit edit = new KeyEdit(animation, SelectedTimelines(), false);
			Clipboard = edit.Copy(edit.Keys.Where(IsSelected));
		}

		public void CutSelected()
		{
			// Copy must run first; deleting clears the keyframe selection that copy reads.
			CopySelected();
			DeleteSelected();
		}

		/// <summary>
		/// Pastes at the current frame; overlaps with existing keys are resolved.
		/// </summary>
		public void Paste()
		{
			EditorAnimation? animation = AnimationRows.animation;
			if (animation == null || Clipboard == null)
				return;
			// Pasted timelines are relinked to the live animation's equivalent by
			// type + owning object.
			Func<EditorTimeline, EditorTimeline?> relink = source =>
			{
				// Timelines still in this animation are used as they are; others, e.g. copied from
				// another animation, are matched by exact type and owning object.
				if (animation.Timelines.Contains(source))
					return source;
				IEditorType? owner = Describe(source).Owner;
				return animation.Timelines.FirstOrDefault(candidate =>
					candidate.GetType() == source.GetType() && Describe(candidate).Owner == owner);
			};
			List<EditorTimeline> resolved = new List<EditorTimeline>();
			foreach (EditorTimeline timeline in Clipboard.Timelines)
			{
				EditorTimeline? match = relink(timeline);
				// Clipboard timelines with no counterpart here are dropped rather than creating
				// new timelines.
				if (match != null)
					resolved.Add(match);
			}
			// Edit the resolved timelines and settle overlapping keys.
			KeyEdit edit = new KeyEdit(animation, resolved, true);
			List<KeyEdit.Key> pasted = edit.Paste(Clipboard, ModelEditor.Active.File.Timeline.Frame, relink);
			// Overlaps are settled after pasting so the pasted keys are the ones that stay.
			edit.ResolveOverlaps(pasted);
			Select(pasted);
			this.dirty = true;
		}

		/// <summary>
		/// Extends the selection to every key of the visible property rows that already
		/// hold a selected key. When that adds nothing, selects every key of the
		/// animation.
		/// </summary>
		public void SelectAllKeys()
		{
			List<IKeyframe> all = new List<IKeyframe>();
			foreach (TimelineRow property in Shown)
			{
				if (property.Kind != RowKind.Property)
					continue;
				bool anySelected = false;
				for (int i = 0; i < property.KeyCount && anySelected == false; i++)
					anySelected = IsKeySelected(property, i);
				if (anySelected)
					all.AddRange(KeysOf(property));
			}
			// When every gathered key is already selected, or none was selected, falls back to the
			// first shown row, the overview, which holds every key.
			if (all.Count > 0 && !all.All(ModelEditor.Active.IsKeyframeSelected))
				ModelEditor.Active.SelectKeyframes(all);
			else if (this.shown.Count > 0)
				ModelEditor.Active.SelectKeyframes(KeysOf(this.shown[0]).ToList());
		}

		// ---------------------------------------------------------------------
		// Curve controls
		// ---------------------------------------------------------------------

		/// <summary>
		/// The selected keyframes on float curves, with their next and previous keys.
		/// </summary>
		private IEnumerable<(KeyframeRef<float> Key, KeyframeRef<float>? Next, KeyframeRef<float>? Previous)> SelectedFloatKeys()
		{
			foreach (EditorTimeline timeline in SelectedTimelines())
				foreach (IFCurve curve in timeline.KeyCurves)
					for (int i = 0; i < curve.Count; i++)
						if (curve.KeyAt(i) is KeyframeRef<float> key && ModelEditor.Active.IsKeyframeSelected(key))
							yield return (key, i + 1 < curve.Count ? curve.KeyAt(i + 1) as KeyframeRef<float> : null,
								i > 0 ? curve.KeyAt(i - 1) as KeyframeRef<float> : null);
		}

		private void Edited()
		{
			ModelEditor.Active.File.NotifyAnimationEdited(animation!);
			ModelEditor.Active.QueueAnimationUpdate();
		}

		public void SetInterpolation(KeyframeInterpolation interpolation)
		{
			if (animation == null || ModelEditor.Active.KeyframesSelected == false)
				return;
			ModelEditor.Active.Actions.TrackAnimation(animation);
			// Materialised first so setting handles cannot disturb the enumeration over the
			// curves.
			foreach ((KeyframeRef<float> key, KeyframeRef<float>? next, KeyframeRef<float>? _) in SelectedFloatKeys().ToList())
			{
				key.Interpolation = interpolation;
				if (interpolation == KeyframeInterpolation.Bezier && next != null)
				{
					// A new bezier segment gets flat handles at 1/4 and 3/4 of the
					// way to the next key.
					double dt = next.Time - key.Time;
					double dv = next.Value - key.Value;
					key.RightHandle = new KeyframeHandle<float> { HandleType = KeyframeHandleType.Aligned, Time = key.Time + dt * 0.25, Value = key.Value };
					// The incoming handle on the next key sits at the next key's value, so both
					// ends are flat. E.g. keys (0, 10) and (4, 30): right handle (1, 10), next
					// left handle (3, 30).
					next.LeftHandle = new KeyframeHandle<float> { HandleType = KeyframeHandleType.Aligned, Time = key.Time + dt * 0.75, Value = (float)(key.Value + dv) };
				}
			}
			Edited();
		}

		/// <summary>
		/// Handle presets for the selected keys.
		/// </summary>
		public enum HandlePreset
		{
			/// <summary>Automatic tangents that follow neighbouring keys.</summary>
			Automatic,
			/// <summary>Independently editable handles.</summary>
			Separate,
			/// <summary>Handles flat (horizontal) at each key.</summary>
			Flat,
			/// <summary>
			/// Handles pointing a third of the way toward each neighbouring key's value.
			/// </summary>
			Bounce,
			/// <summary>A flat outgoing handle reaching two thirds toward the next key.</summary>
			EaseOut,
			/// <summary>A flat incoming handle on the next key, reaching two thirds back toward this key.</summary>
			EaseIn,
		}

		public void ApplyPreset(HandlePreset preset)
		{
			if (animation == null || ModelEditor.Active.KeyframesSelected == false)
				return;
			ModelEditor.Active.Actions.TrackAnimation(animation);
			foreach ((KeyframeRef<float> key, KeyframeRef<float>? next, KeyframeRef<float>? previous) in SelectedFloatKeys().ToList())
			{
				key.Interpolation = KeyframeInterpolation.Bezier;
				// Missing handles start a third of the way toward each neighbour,
				// flat at the key's value.
				double rightDt = next != null ? (next.Time - key.Time) / 3 : 0;
				double leftDt = previous != null ? (key.Time - previous.Time) / 3 : 0;
				KeyframeHandle<float> left = key.LeftHandle ?? new KeyframeHandle<float> { Time = key.Time - leftDt, Value = key.Value };
				KeyframeHandle<float> right = key.RightHandle ?? new KeyframeHandle<float> { Time = key.Time + rightDt, Value = key.Value };
				switch (preset)
				{
					case HandlePreset.Automatic:
						left.HandleType = right.HandleType = KeyframeHandleType.Auto;
						break;
					case HandlePreset.Separate:
						left.HandleType = right.HandleType = KeyframeHandleType.Free;
						break;
					case HandlePreset.Flat:
						// Flat resets both handles to a third of the way out at the key's value,
						// replacing any existing handle positions.
						left = left with { HandleType = KeyframeHandleType.Aligned, Time = key.Time - leftDt, Value = key.Value };
						right = right with { HandleType = KeyframeHandleType.Aligned, Time = key.Time + rightDt, Value = key.Value };
						break;
					case HandlePreset.Bounce:
						// Handles point a third of the way toward each neighbour's value.
						// A missing neighbour keeps that side's handle at the key's value.
						left = left with { HandleType = KeyframeHandleType.Free, Time = key.Time - leftDt, Value = previous == null ? key.Value : key.Value + (previous.Value - key.Value) / 3f };
						right = right with { HandleType = KeyframeHandleType.Free, Time = key.Time + rightDt, Value = next == null ? key.Value : key.Value + (next.Value - key.Value) / 3f };
						break;
					case HandlePreset.EaseOut:
						// Twice the third, i.e. two thirds toward the next key; with no next key
						// rightDt is 0 and the handle sits on the key.
						right = right with { HandleType = KeyframeHandleType.Free, Time = key.Time + rightDt * 2, Value = key.Value };
						break;
					case HandlePreset.EaseIn:
						// Only an existing left handle on the next key is reshaped; a next key
						// without one is left as it is.
						if (next is { LeftHandle: { } nextLeft })
							next.LeftHandle = nextLeft with { HandleType = KeyframeHandleType.Free, Time = next.Time - rightDt * 2, Value = next.Value };
						right = right with { HandleType = KeyframeHandleType.Free, Time = key.Time + rightDt, Value = key.Value };
						break;
				}
				key.LeftHandle = left;
				key.RightHandle = right;
			}
			Edited();
		}

	}
}
