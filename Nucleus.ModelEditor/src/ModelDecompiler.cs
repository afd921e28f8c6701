using Nucleus.Common;
using Nucleus.Common.Graphics;
using Nucleus.Common.Images;
using Nucleus.Common.Models;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Rendering;
using Nucleus.Types;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Nucleus.ModelEditor
{
    // Converts runtime model data back into the editor's object model.
    public class ModelDecompiler
    {
        // Pairs an editor attachment with the vertices created for it.
        private record DecompiledVertices(EditorVertexAttachment Attachment, EditorVertex[] Vertices);

        private record TimelineContext(ModelData Data, List<EditorBone> Bones, List<EditorSlot> Slots,
            List<EditorIkConstraint> IkConstraints, List<EditorTransformConstraint> TransformConstraints,
            List<EditorPathConstraint> PathConstraints, Dictionary<EventData, EditorEvent> Events,
            Dictionary<VertexAttachment, DecompiledVertices> Decompiled);

        /// <summary>
        /// imagesDirectory is both where the extracted region PNGs are written and the path stored
        /// as model.Images.Filepath.
        /// </summary>
        public EditorModel Decompile(ModelData data, string imagesDirectory)
        {
            var model = new EditorModel();
            // A null runtime name falls back to "model".
            model.Name = data.Name ?? "model";

            // Resolve linked mesh parents in the runtime data first.
            data.ResolveLinkedMeshes();

            var bones = new List<EditorBone>();
            foreach (var boneData in data.BoneDatas)
            {
                var bone = new EditorBone
                {
                    Model = model,
                    Name = boneData.Name,
                    Length = boneData.Length,
                    SetupTransformMode = boneData.TransformMode,
                    SetupPosition = boneData.Position,
                    SetupRotation = boneData.Rotation,
                    SetupScale = boneData.Scale,
                    SetupShear = boneData.Shear,
                    SkinRequired = boneData.SkinRequired
                };

                // Every bone without a parent is assigned to Root, so with several parentless
                // bones the last one processed ends up as Root.
                if (boneData.Parent == null)
                {
                    model.Root = bone;
                }
                else
                {
                    // Indexing bones by the parent's Index requires BoneDatas to list each parent
                    // before its children, so the parent's editor bone already exists in the list.
                    bone.Parent = bones[boneData.Parent.Index];
                    bone.Parent.Children.Add(bone);
                }
                bones.Add(bone);
            }
            // The setup pose is applied here so bone world transforms exist when CreateVertices
            // later converts weighted vertices through bone.WorldTransform.
            model.InvalidateBonesList();
            model.ResetToSetupPose();

            var slots = new List<EditorSlot>();
            foreach (var slotData in data.SlotDatas)
            {
                // TintBlack is true only when the runtime slot has a DarkColor. Without one,
                // SetupDarkColor defaults to black.
                var slot = new EditorSlot
                {
                    Name = slotData.Name,
                    Bone = bones[slotData.BoneData.Index],
                    SetupColor = slotData.Color,
                    TintBlack = slotData.DarkColor != null,
                    SetupDarkColor = slotData.DarkColor ?? Color.Black,
                    Blending = slotData.BlendMode,
                };
                // Each slot is registered in three places: the model, its bone's slot list, and
                // the local list whose positions match runtime slot indices.
                model.Slots.Add(slot);
                slot.Bone.Slots.Add(slot);
                slots.Add(slot);
            }

            var editorEvents = new Dictionary<EventData, EditorEvent>();
            foreach (var eventData in data.Events)
            {
                var editorEvent = new EditorEvent
                {
                    Model = model,
                    Name = eventData.Name,
                    Int = eventData.Int,
                    Float = eventData.Float,
                    String = eventData.String,
                    AudioPath = eventData.AudioPath,
                    Volume = eventData.Volume,
                    Balance = eventData.Balance
                };
                model.Events.Add(editorEvent);
                editorEvents[eventData] = editorEvent;
            }

            var constraints = new Dictionary<ConstraintData, EditorConstraint>();
            foreach (var ikData in data.IkConstraints)
            {
                model.IkConstraints.Add(DecompileConstraint(ikData, model, bones, constraints, new EditorIkConstraint
                {
                    Target = bones[ikData.Target.Index],
                    BendDirection = ikData.BendDirection,
                    Compress = ikData.Compress,
                    Stretch = ikData.Stretch,
                    Uniform = ikData.Uniform,
                    Mix = ikData.Mix,
                    Softness = ikData.Softness
                }));
            }
            foreach (var transformData in data.TransformConstraints)
            {
                model.TransformConstraints.Add(DecompileConstraint(transformData, model, bones, constraints, new EditorTransformConstraint
                {
                    Target = bones[transformData.Target.Index],
                    Local = transformData.Local,
                    Relative = transformData.Relative,
                    OffsetRotation = transformData.OffsetRotation,
                    OffsetX = transformData.OffsetX,
                    OffsetY = transformData.OffsetY,
                    OffsetScaleX = transformData.OffsetScaleX,
                    OffsetScaleY = transformData.OffsetScaleY,
                    OffsetShearY = transformData.OffsetShearY,
                    RotateMix = transformData.RotateMix,
                    TranslateMix = transformData.TranslateMix,
                    ScaleMix = transformData.ScaleMix,
                    ShearMix = transformData.ShearMix
                }));
            }
            foreach (var pathData in data.PathConstraints)
            {
                // Unlike IK and transform constraints, a path constraint targets a slot, looked up
                // by slot index.
                model.PathConstraints.Add(DecompileConstraint(pathData, model, bones, constraints, new EditorPathConstraint
                {
                    Target = slots[pathData.Target.Index],
                    PositionMode = pathData.PositionMode,
                    SpacingMode = pathData.SpacingMode,
                    RotateMode = pathData.RotateMode,
                    OffsetRotation = pathData.OffsetRotation,
                    Position = pathData.Position,
                    Spacing = pathData.Spacing,
                    RotateMix = pathData.RotateMix,
                    TranslateMix = pathData.TranslateMix
                }));
            }
            // Runs only after all three constraint kinds exist.
            foreach (var constraint in constraints.Values)
            {
                constraint.ResetToSetupPose();
            }

            // Skin atlas paths are collected here; extraction happens once at the end.
            var atlasPaths = new HashSet<string>();
            // Clipping end slots are stored by name and resolved once all slots exist.
            var clipEnds = new List<(EditorClippingAttachment Clip, string EndSlot)>();
            // Maps each runtime vertex attachment to the editor attachment and vertex array made
            // for it. Deform timelines need the vertex arrays to address individual vertices.
            var decompiled = new Dictionary<VertexAttachment, DecompiledVertices>();
            var linkedMeshes = new List<(MeshAttachment Data, EditorMeshAttachment Editor)>();

            // Attachments can be shared between skins, so each one is decompiled only once.
            var seen = new HashSet<Nucleus.Models.Runtime.Attachment>();
            // The default skin falls back to the first skin. The ordering moves it to the end, so
            // [default, A, B] becomes [A, B, default]. Combined with the seen set, an attachment
            // listed in both a named skin and the default skin is claimed by the named skin.
            var defaultSkin = data.DefaultSkin ?? data.Skins.FirstOrDefault();
            var orderedSkins = defaultSkin == null
                ? data.Skins
                : data.Skins.Where(x => x != defaultSkin).Append(defaultSkin).ToList();
            foreach (var skinData in orderedSkins)
            {
                EditorSkin? skin = null;
                // The default skin has no EditorSkin object. Its attachments keep Skin = null,
                // which FindByKey later treats as the default skin.
                if (skinData != defaultSkin)
                {
                    skin = new EditorSkin { Name = skinData.Name, Model = model };
                    var skinBones = new List<EditorBone>();
                    foreach (var boneData in skinData.Bones)
                    {
                        skinBones.Add(bones[boneData.Index]);
                    }
                    skin.Bones = skinBones;
                    var skinConstraints = new List<EditorConstraint>();
                    foreach (var constraintData in skinData.Constraints)
                    {
                        // Constraints missing from the map are silently left out of the skin.
                        if (constraints.TryGetValue(constraintData, out var constraint))
                        {
                            skinConstraints.Add(constraint);
                        }
                    }
                    skin.Constraints = skinConstraints;
                    model.Skins.Add(skin);
                }
                else if (skinData.Bones.Count > 0 || skinData.Constraints.Count > 0)
                {
                    // The default skin's bones and constraints are dropped, with only a warning.
                    Logs.Warn("Decompiler: default skin lists bones/constraints, the editor can't hold those on the default skin");
                }

                foreach (var entry in skinData.Attachments)
                {
                    if (!seen.Add(entry.Value))
                    {
                        continue;
                    }
                    var slot = slots[entry.Key.SlotIndex];
                    // Unknown attachment types yield null and are skipped with a warning below.
                    EditorAttachment? editor = entry.Value switch
                    {
                        RegionAttachment region => DecompileRegion(region, atlasPaths),
                        MeshAttachment mesh => DecompileMesh(mesh, slot, bones, atlasPaths, decompiled),
                        ClippingAttachment clip => DecompileClipping(clip, slot, bones, clipEnds, decompiled),
                        PathAttachment path => DecompilePath(path, slot, bones, decompiled),
                        _ => null
                    };
                    if (entry.Value is MeshAttachment { IsLinked: true } linked && editor is EditorMeshAttachment editorMesh)
                    {
                        // Parent resolved after all attachments, it may come later.
                        linkedMeshes.Add((linked, editorMesh));
                    }
                    if (editor == null)
                    {
                        Logs.Warn($"Decompiler: skipping unsupported attachment '{entry.Key.Name}' ({entry.Value.GetType().Name})");
                        continue;
                    }

                    // key is the skin entry name. The displayed name is the attachment's own name,
                    // or the key when that is empty. When the name is taken in this skin, numeric
                    // suffixes are tried from 2 upward: with "arm" and "arm2" taken, the name
                    // becomes "arm3".
                    var key = entry.Key.Name.ToString();
                    var name = string.IsNullOrEmpty(entry.Value.Name) ? key : entry.Value.Name;
                    if (slot.IsAttachmentNameTaken(name, skin))
                    {
                        var n = 2;
                        while (slot.IsAttachmentNameTaken($"{name}{n}", skin))
                        {
                            n++;
                        }
                        name = $"{name}{n}";
                    }
                    editor.Name = name;
                    editor.Skin = skin;
                    // Placeholder keeps the skin key only when the final name differs from it,
                    // including after a suffix was added. With key "arm" and final name "arm3",
                    // Placeholder is "arm"; with both "arm", it is null.
                    editor.Placeholder = name == key ? null : key;
                    editor.Slot = slot;
                    slot.Attachments.Add(editor);
                }
            }

            // Runs after all attachments are decompiled, since setup keys can
            // reference attachments from any skin.
            for (var i = 0; i < slots.Count; i++)
            {
                // slots and SlotDatas share indices because slots were built by walking SlotDatas
                // in order.
                var slotData = data.SlotDatas[i];
                if (slotData.Attachment != null)
                {
                    slots[i].SetupActiveAttachment = FindByKey(slots[i], slotData.Attachment);
                }
            }

            foreach (var end in clipEnds)
            {
                // End slots are looked up by name through the model.
                end.Clip.EndSlot = model.FindSlot(end.EndSlot);
            }

            foreach (var link in linkedMeshes)
            {
                if (link.Data.ParentMesh == null ||
                    !decompiled.TryGetValue(link.Data.ParentMesh, out var parentRef) ||
                    parentRef.Attachment is not EditorMeshAttachment parent)
                {
                    Logs.Warn($"Decompiler: linked mesh '{link.Editor.Name}' has no parent '{link.Data.ParentKey}', keeping it unlinked");
                    continue;
                }
                link.Editor.LinkedParent = parent;
                // InheritDeform is copied only for meshes that were actually linked.
                link.Editor.InheritDeform = link.Data.InheritDeform;
            }

            // Rebuilds typed lists in runtime order from the constraints map. The casts hold
            // because each runtime data object was registered with the editor type made for that
            // kind.
            var ikConstraints = new List<EditorIkConstraint>();
            foreach (var ikData in data.IkConstraints)
            {
                ikConstraints.Add((EditorIkConstraint)constraints[ikData]);
            }
            var transformConstraints = new List<EditorTransformConstraint>();
            foreach (var transformData in data.TransformConstraints)
            {
                transformConstraints.Add((EditorTransformConstraint)constraints[transformData]);
            }
            var pathConstraints = new List<EditorPathConstraint>();
            foreach (var pathData in data.PathConstraints)
            {
                pathConstraints.Add((EditorPathConstraint)constraints[pathData]);
            }
            var timelineContext = new TimelineContext(data, bones, slots, ikConstraints, transformConstraints,
                pathConstraints, editorEvents, decompiled);
            foreach (var animation in data.Animations)
            {
                model.Animations.Add(DecompileAnimation(animation, model, timelineContext));
            }

            // Without a texture atlas no images are written, but the images directory is still
            // recorded on the model.
            if (data.TextureAtlas != null)
            {
                ExtractImages(data.TextureAtlas, atlasPaths, imagesDirectory);
            }
            model.Images.Model = model;
            model.Images.Filepath = imagesDirectory;

            // Reapplied now that slots, attachments, setup attachments and constraints exist. The
            // earlier reset ran when only bones had been created.
            model.ResetToSetupPose();
            return model;
        }

        /// <summary>
        /// Region attachments have no vertices, so only the transform and color are copied.
        /// Recording the path makes ExtractImages write that region's image.
        /// </summary>
        private EditorRegionAttachment DecompileRegion(RegionAttachment region, HashSet<string> atlasPaths)
        {
            atlasPaths.Add(region.Path);
            return new EditorRegionAttachment
            {
                Path = region.Path,
                Position = region.Position,
                Rotation = region.Rotation,
                Scale = region.Scale,
                Color = region.Color
            };
        }

        /// <summary>
        /// Fills the fields shared by every constraint kind on an already-built typed constraint.
        /// It maps the constrained bones by runtime index and registers the constraint under its
        /// runtime data. It returns the same instance as T, so the caller can add it straight to
        /// the typed model list.
        /// </summary>
        private static T DecompileConstraint<T>(ConstraintData data, EditorModel model, List<EditorBone> bones,
            Dictionary<ConstraintData, EditorConstraint> constraints, T constraint) where T : EditorConstraint
        {
            constraint.Model = model;
            constraint.Name = data.Name;
            constraint.Order = data.Order;
            constraint.SkinRequired = data.SkinRequired;
            var linked = new List<EditorBone>();
            foreach (var boneData in data.Bones)
            {
                linked.Add(bones[boneData.Index]);
            }
            constraint.Bones = linked;
            constraints[data] = constraint;
            return constraint;
        }

        private EditorPathAttachment DecompilePath(PathAttachment path, EditorSlot slot, List<EditorBone> bones,
            Dictionary<VertexAttachment, DecompiledVertices> decompiled)
        {
            var spline = new EditorPathAttachment
            {
                Color = path.Color,
                Closed = path.Closed,
                ConstantSpeed = path.ConstantSpeed,
                Lengths = path.Lengths.ToList()
            };
            // Slot is assigned before CreateVertices, which starts by calling SetupWorldTransform
            // on the attachment.
            spline.Slot = slot;
            // A missing vertex array is treated as an empty one, which produces an empty path.
            var vertices = CreateVertices(spline, path.GetVertices() ?? Array.Empty<AttachmentVertex>(), bones, uvs: false);
            foreach (var vertex in vertices)
            {
                spline.ShapeEdges.Add(vertex);
            }
            decompiled[path] = new DecompiledVertices(spline, vertices);
            spline.Invalidate();
            return spline;
        }

        private EditorMeshAttachment DecompileMesh(MeshAttachment mesh, EditorSlot slot, List<EditorBone> bones,
            HashSet<string> atlasPaths, Dictionary<VertexAttachment, DecompiledVertices> decompiled)
        {
            atlasPaths.Add(mesh.Path);
            var editor = new EditorMeshAttachment
            {
                Path = mesh.Path,
                Color = mesh.Color
            };
            editor.Slot = slot;
            var vertices = CreateVertices(editor, mesh.GetVertices() ?? Array.Empty<AttachmentVertex>(), bones, uvs: true);
            decompiled[mesh] = new DecompiledVertices(editor, vertices);

            // The runtime keeps triangles, and the editor keeps hull/shape edges plus
            // a derived triangulation. Recover the hull from the triangle soup and
            // leave the inner triangle vertices as Steiner points.
            var triangles = mesh.GetTriangles() ?? Array.Empty<AttachmentTriangle>();
            // Counts how many triangles use each undirected edge. For triangles (0,1,2) and
            // (0,2,3), edge (0,2) counts 2 and the other four count 1, so the boundary is 0-1-2-3.
            var edgeUse = new Dictionary<(int, int), int>();
            foreach (var tri in triangles)
            {
                CountEdge(edgeUse, tri.V1, tri.V2);
                CountEdge(edgeUse, tri.V2, tri.V3);
                CountEdge(edgeUse, tri.V3, tri.V1);
            }
            // A stored hull count is trusted only when it is above 2 and no larger than the vertex
            // count. In that case the first hullCount vertices are the ring. Otherwise the ring is
            // rebuilt from the edge counts.
            var hullCount = mesh.GetHullCount();
            var fartherStart = hullCount > 2 && hullCount <= vertices.Length;
            var ring = fartherStart
                // The stored hull is already an ordered subset.
                ? Enumerable.Range(0, hullCount).ToList()
                : FindHull(edgeUse);
            // A recovered ring starts at its lowest index and runs toward the lower neighbour.
            if (!fartherStart && ring.Count > 2)
            {
                // Rotates the recovered ring to start at its smallest index: [2,3,0,1] becomes
                // [0,1,2,3].
                var from = ring.IndexOf(ring.Min());
                var rotated = new List<int>();
                for (var i = from; i < ring.Count; i++)
                {
                    rotated.Add(ring[i]);
                }
                for (var i = 0; i < from; i++)
                {
                    rotated.Add(ring[i]);
                }
                ring = rotated;
                // If the second entry is larger than the last, the direction is reversed while
                // keeping the start. [0,3,2,1] reverses to [1,2,3,0], drops the trailing 0, and
                // becomes [0,1,2,3].
                if (ring[1] > ring[^1])
                {
                    ring = [ring[0], .. ((IEnumerable<int>)ring).Reverse().SkipLast(1)];
                }
            }
            // Ring vertices become shape edges in ring order. Every other vertex becomes a Steiner
            // point.
            var onRing = new HashSet<int>(ring);
            foreach (var index in ring)
            {
                editor.ShapeEdges.Add(vertices[index]);
            }
            for (var i = 0; i < vertices.Length; i++)
            {
                if (!onRing.Contains(i))
                {
                    editor.SteinerPoints.Add(vertices[i]);
                }
            }
            editor.Invalidate();

            // Stored as flat triples of editor vertices. A triangle with any index past the vertex
            // array is dropped entirely rather than partly added.
            editor.SourceTriangles = new List<EditorVertex>();
            foreach (var tri in triangles)
            {
                if (tri.V1 < vertices.Length && tri.V2 < vertices.Length && tri.V3 < vertices.Length)
                {
                    editor.SourceTriangles.AddRange([vertices[tri.V1], vertices[tri.V2], vertices[tri.V3]]);
                }
            }
            editor.OrderWeightsFromTriangles();
            return editor;
        }

        /// <summary>
        /// Uses EdgeKey so (a,b) and (b,a) count as the same edge. The first use stores 1.
        /// </summary>
        private static void CountEdge(Dictionary<(int, int), int> edges, int a, int b)
        {
            var key = EdgeKey(a, b);
            edges[key] = edges.TryGetValue(key, out var n) ? n + 1 : 1;
        }

        /// <summary>
        /// Orders the pair smallest first, so (5,2) and (2,5) both become (2,5).
        /// </summary>
        private static (int, int) EdgeKey(int a, int b) => a < b ? (a, b) : (b, a);

        // Borderline edges (used by one triangle) form the outline, possibly with
        // several disconnected parts. Only the longest loop is kept.
        private static List<int> FindHull(Dictionary<(int, int), int> edgeUse)
        {
            // Builds an adjacency list from edges used by exactly one triangle. Edges used twice
            // are interior and are left out.
            var neighbors = new Dictionary<int, List<int>>();
            foreach (var edge in edgeUse)
            {
                if (edge.Value == 1)
                {
                    Add(edge.Key.Item1, edge.Key.Item2, neighbors);
                    Add(edge.Key.Item2, edge.Key.Item1, neighbors);
                }
            }

            var best = new List<int>();
            var visited = new HashSet<int>();
            // From each boundary vertex not yet visited, walks to the first neighbour that is
            // neither the previous vertex nor visited, until none is left. A closed loop of four
            // vertices yields four entries, without repeating the start. An empty map yields an
            // empty list.
            foreach (var start in neighbors.Keys)
            {
                if (visited.Contains(start))
                {
                    continue;
                }
                var loop = new List<int> { start };
                visited.Add(start);
                var previous = -1;
                var current = start;
                while (true)
                {
                    var next = -1;
                    foreach (var neighbor in neighbors[current])
                    {
                        if (neighbor != previous && !visited.Contains(neighbor))
                        {
                            next = neighbor;
                            break;
                        }
                    }
                    if (next == -1)
                    {
                        break;
                    }
                    loop.Add(next);
                    visited.Add(next);
                    previous = current;
                    current = next;
                }
                // Strict comparison: when two loops are equally long, the one found first is kept.
                if (loop.Count > best.Count)
                {
                    best = loop;
                }
            }
            return best;
        }

        /// <summary>
        /// Adds b to a's neighbour list, creating the list the first time a is seen.
        /// </summary>
        private static void Add(int a, int b, Dictionary<int, List<int>> neighbors)
        {
            if (!neighbors.TryGetValue(a, out var list))
            {
                neighbors[a] = list = new List<int>();
            }
            list.Add(b);
        }

        private EditorClippingAttachment DecompileClipping(ClippingAttachment clip, EditorSlot slot, List<EditorBone> bones,
            List<(EditorClippingAttachment, string)> clipEnds, Dictionary<VertexAttachment, DecompiledVertices> decompiled)
        {
            var editor = new EditorClippingAttachment();
            editor.Slot = slot;
            if (clip.EndSlot != null)
            {
                clipEnds.Add((editor, clip.EndSlot));
            }
            var vertices = CreateVertices(editor, clip.Vertices, bones, uvs: false);
            foreach (var vertex in vertices)
            {
                editor.ShapeEdges.Add(vertex);
            }
            decompiled[clip] = new DecompiledVertices(editor, vertices);
            editor.Invalidate();
            return editor;
        }

        /// <summary>
        /// Creates one editor vertex per runtime vertex. Unweighted vertices keep X and Y as given,
        /// and UVs are copied only when uvs is set. For weighted vertices, each weight is recorded
        /// on the attachment's per-bone EditorWeights entry, created on first use of that bone.
        /// </summary>
        private EditorVertex[] CreateVertices(EditorVertexAttachment attachment, AttachmentVertex[] source, List<EditorBone> bones, bool uvs)
        {
            // Run first so the WorldToLocal conversion below uses the attachment's setup world
            // transform.
            attachment.SetupWorldTransform();

            var vertices = new EditorVertex[source.Length];
            for (var i = 0; i < source.Length; i++)
            {
                var data = source[i];
                var vertex = new EditorVertex
                {
                    Attachment = attachment,
                    X = data.X,
                    Y = data.Y,
                    U = uvs ? data.U : 0,
                    V = uvs ? data.V : 0
                };

                var weights = data.Weights;
                if (weights != null && weights.Length > 0)
                {
                    // The runtime vertex is the weighted skinned world position.
                    var world = Vector2F.Zero;
                    foreach (var weight in weights)
                    {
                        var bone = bones[weight.Bone];
                        var boneWeight = attachment.Weights.FirstOrDefault(x => x.Bone == bone);
                        if (boneWeight == null)
                        {
                            boneWeight = new EditorWeights { Bone = bone };
                            attachment.Weights.Add(boneWeight);
                        }
                        // The bone-local position and weight are kept on the EditorWeights entry.
                        // The vertex's own X and Y become the derived local position.
                        boneWeight.SetVertexWeight(vertex, weight.Weight);
                        boneWeight.SetVertexPos(vertex, weight.Position);
                        var position = weight.Position;
                        world += bone.WorldTransform.LocalToWorld(ref position) * weight.Weight;
                    }
                    var local = attachment.WorldTransform.WorldToLocal(ref world);
                    vertex.X = local.X;
                    vertex.Y = local.Y;
                }

                vertices[i] = vertex;
            }
            return vertices;
        }

        /// <summary>
        /// Converts each runtime timeline into its editor counterpart. It reuses the runtime curve
        /// objects and picks them by position in Curves. It looks up bones, slots and constraints
        /// by runtime index. Unsupported timeline types are skipped with a warning, so an animation
        /// can end up with fewer timelines than the runtime one.
        /// </summary>
        private EditorAnimation DecompileAnimation(Nucleus.Models.Runtime.Animation animation, EditorModel model, TimelineContext context)
        {
            var editor = new EditorAnimation
            {
                Name = animation.Name,
                Model = model,
                Timelines = new List<EditorTimeline>()
            };
            var bones = context.Bones;
            var slots = context.Slots;

            foreach (var timelineData in animation.Timelines)
            {
                // Curve positions follow the channel order in each runtime type. For the two-color
                // timeline, positions 0 to 3 are the light RGBA and 4 to 6 the dark RGB.
                var timeline = timelineData switch
                {
                    Nucleus.Models.Runtime.TranslateTimeline t => (EditorTimeline)new Nucleus.ModelEditor.TranslateTimeline { Bone = bones[t.BoneIndex], CurveX = t.Curves[0], CurveY = t.Curves[1] },
                    Nucleus.Models.Runtime.ScaleTimeline t => new Nucleus.ModelEditor.ScaleTimeline { Bone = bones[t.BoneIndex], CurveX = t.Curves[0], CurveY = t.Curves[1] },
                    Nucleus.Models.Runtime.ShearTimeline t => new Nucleus.ModelEditor.ShearTimeline { Bone = bones[t.BoneIndex], CurveX = t.Curves[0], CurveY = t.Curves[1] },
                    Nucleus.Models.Runtime.RotationTimeline t => new Nucleus.ModelEditor.RotationTimeline { Bone = bones[t.BoneIndex], Curve = t.Curves[0] },
                    Nucleus.Models.Runtime.TranslateXTimeline t => new Nucleus.ModelEditor.TranslateXTimeline { Bone = bones[t.BoneIndex], Curve = t.Curves[0] },
                    Nucleus.Models.Runtime.TranslateYTimeline t => new Nucleus.ModelEditor.TranslateYTimeline { Bone = bones[t.BoneIndex], Curve = t.Curves[0] },
                    Nucleus.Models.Runtime.ScaleXTimeline t => new Nucleus.ModelEditor.ScaleXTimeline { Bone = bones[t.BoneIndex], Curve = t.Curves[0] },
                    Nucleus.Models.Runtime.ScaleYTimeline t => new Nucleus.ModelEditor.ScaleYTimeline { Bone = bones[t.BoneIndex], Curve = t.Curves[0] },
                    Nucleus.Models.Runtime.ShearXTimeline t => new Nucleus.ModelEditor.ShearXTimeline { Bone = bones[t.BoneIndex], Curve = t.Curves[0] },
                    Nucleus.Models.Runtime.ShearYTimeline t => new Nucleus.ModelEditor.ShearYTimeline { Bone = bones[t.BoneIndex], Curve = t.Curves[0] },
                    Nucleus.Models.Runtime.SlotColor4Timeline t => new Nucleus.ModelEditor.SlotColorTimeline
                    {
                        Slot = slots[t.SlotIndex],
                        CurveR = t.Curves[0],
                        CurveG = t.Curves[1],
                        CurveB = t.Curves[2],
                        CurveA = t.Curves[3]
                    },
                    Nucleus.Models.Runtime.SlotRGBTimeline t => new Nucleus.ModelEditor.SlotColorRGBTimeline
                    {
                        Slot = slots[t.SlotIndex],
                        CurveR = t.Curves[0],
                        CurveG = t.Curves[1],
                        CurveB = t.Curves[2]
                    },
                    Nucleus.Models.Runtime.SlotAlphaTimeline t => new Nucleus.ModelEditor.SlotColorAlphaTimeline { Slot = slots[t.SlotIndex], CurveA = t.Curves[0] },
                    Nucleus.Models.Runtime.SlotRGBA2Timeline t => new Nucleus.ModelEditor.SlotTwoColorTimeline
                    {
                        Slot = slots[t.SlotIndex],
                        CurveR = t.Curves[0],
                        CurveG = t.Curves[1],
                        CurveB = t.Curves[2],
                        CurveA = t.Curves[3],
                        CurveR2 = t.Curves[4],
                        CurveG2 = t.Curves[5],
                        CurveB2 = t.Curves[6]
                    },
                    Nucleus.Models.Runtime.ActiveAttachmentTimeline t => DecompileAttachmentTimeline(t, slots[t.SlotIndex]),
                    Nucleus.Models.Runtime.IkConstraintTimeline t => new Nucleus.ModelEditor.IkConstraintTimeline
                    {
                        Constraint = context.IkConstraints[t.ConstraintIndex],
                        Mix = t.Curves[0],
                        Softness = t.Curves[1],
                        BendDirection = t.Curves[2],
                        Compress = t.Curves[3],
                        Stretch = t.Curves[4]
                    },
                    Nucleus.Models.Runtime.TransformConstraintTimeline t => new Nucleus.ModelEditor.TransformConstraintTimeline
                    {
                        Constraint = context.TransformConstraints[t.ConstraintIndex],
                        RotateMix = t.Curves[0],
                        TranslateMix = t.Curves[1],
                        ScaleMix = t.Curves[2],
                        ShearMix = t.Curves[3]
                    },
                    Nucleus.Models.Runtime.PathConstraintPositionTimeline t => new Nucleus.ModelEditor.PathPositionTimeline { Constraint = context.PathConstraints[t.ConstraintIndex], Position = t.Curves[0] },
                    Nucleus.Models.Runtime.PathConstraintSpacingTimeline t => new Nucleus.ModelEditor.PathSpacingTimeline { Constraint = context.PathConstraints[t.ConstraintIndex], Spacing = t.Curves[0] },
                    Nucleus.Models.Runtime.PathConstraintMixTimeline t => new Nucleus.ModelEditor.PathMixTimeline { Constraint = context.PathConstraints[t.ConstraintIndex], RotateMix = t.Curves[0], TranslateMix = t.Curves[1] },
                    Nucleus.Models.Runtime.DeformTimeline t => DecompileDeformTimeline(t, context),
                    Nucleus.Models.Runtime.EventTimeline t => DecompileEventTimeline(t, context),
                    Nucleus.Models.Runtime.DrawOrderTimeline t => DecompileDrawOrderTimeline(t, slots),
                    _ => (EditorTimeline?)null
                };
                if (timeline == null)
                {
                    Logs.Warn($"Decompiler: skipping unsupported timeline '{timelineData.GetType().Name}' in '{animation.Name}'");
                    continue;
                }
                editor.Timelines.Add(timeline);
                // Slots animated through separate RGB or alpha timelines are recorded on the
                // animation's SeparatedColors.
                if (timeline is SlotColorRGBTimeline or SlotColorAlphaTimeline)
                {
                    editor.SeparatedColors.Add(((ISlotTimeline)timeline).Slot);
                }
            }
            return editor;
        }

        /// <summary>
        /// Matches attachments by SkinKey and prefers one with no skin (the default skin).
        /// Otherwise it takes the first match in any skin, and returns null when nothing matches.
        /// </summary>
        private static EditorAttachment? FindByKey(EditorSlot slot, string key)
        {
            // Prefer a default skin attachment.
            return slot.Attachments.FirstOrDefault(x => x.Skin == null && x.SkinKey == key)
                ?? slot.Attachments.FirstOrDefault(x => x.SkinKey == key);
        }

        /// <summary>
        /// Each runtime keyframe value is an attachment key. A null value stays null, and a key
        /// that matches no attachment in the slot also becomes null.
        /// </summary>
        private ActiveAttachmentTimeline DecompileAttachmentTimeline(Nucleus.Models.Runtime.ActiveAttachmentTimeline timeline, EditorSlot slot)
        {
            var editor = new ActiveAttachmentTimeline { Slot = slot };
            foreach (var keyframe in timeline.Curves[0].GetKeyframes())
            {
                editor.Curve.AddKeyframe(new Keyframe<EditorAttachment?>(keyframe.Time, keyframe.Value == null ? null : FindByKey(slot, keyframe.Value)));
            }
            return editor;
        }

        private DeformTimeline? DecompileDeformTimeline(Nucleus.Models.Runtime.DeformTimeline timeline, TimelineContext context)
        {
            var attachment = timeline.Resolve(context.Data) as VertexAttachment;
            if (attachment == null || !context.Decompiled.TryGetValue(attachment, out var decompiled))
            {
                Logs.Warn($"Decompiler: deform timeline points at missing attachment '{timeline.Attachment}' (skin {timeline.Skin ?? "default"})");
                return null;
            }
            var vertices = attachment.GetVertices() ?? Array.Empty<AttachmentVertex>();
            // The whole attachment counts as weighted if any vertex has weights. In that case a
            // vertex without weights adds no entries.
            var weighted = vertices.Any(x => x.Weights is { Length: > 0 });
            // Uses the shorter of the runtime and editor vertex arrays, so a size mismatch can't
            // index past either one.
            var vertexCount = Math.Min(vertices.Length, decompiled.Vertices.Length);
            var editor = new DeformTimeline { Slot = context.Slots[timeline.SlotIndex], Attachment = decompiled.Attachment, Curve = timeline.Curve };
            for (var i = 0; i < vertexCount; i++)
            {
                if (!weighted)
                {
                    editor.Vertices.Add(decompiled.Vertices[i]);
                    editor.Bones.Add(null);
                }
                else
                {
                    foreach (var weight in vertices[i].Weights ?? Array.Empty<AttachmentWeight>())
                    {
                        editor.Vertices.Add(decompiled.Vertices[i]);
                        editor.Bones.Add(context.Bones[weight.Bone]);
                    }
                }
            }
            // Each frame's offsets are copied into an array of two floats per entry, truncated or
            // zero-padded. With three entries the array holds 6 floats, and a 4-float frame leaves
            // the last two at zero.
            var vertexValues = editor.Vertices.Count;
            foreach (var offsets in timeline.Offsets)
            {
                var target = new float[vertexValues * 2];
                Array.Copy(offsets, target, Math.Min(offsets.Length, target.Length));
                editor.Offsets.Add(target);
            }
            return editor;
        }

        /// <summary>
        /// Each keyframe holds slot indices in draw order. They become editor slots, and a null
        /// value stays null. Keys use step interpolation.
        /// </summary>
        private DrawOrderTimeline DecompileDrawOrderTimeline(Nucleus.Models.Runtime.DrawOrderTimeline timeline, List<EditorSlot> slots)
        {
            var editor = new DrawOrderTimeline();
            foreach (var keyframe in timeline.Curves[0].GetKeyframes())
            {
                List<EditorSlot>? order = null;
                if (keyframe.Value != null)
                {
                    order = new List<EditorSlot>();
                    foreach (var index in keyframe.Value)
                    {
                        order.Add(slots[index]);
                    }
                }
                editor.Keys.AddKeyframe(new Keyframe<List<EditorSlot>?>(keyframe.Time, order) { Interpolation = KeyframeInterpolation.Step });
            }
            return editor;
        }

        /// <summary>
        /// Groups event keys that share a time into one keyframe holding a list, so two events at
        /// time 1.0 end up in one keyframe with two entries. Keys without data, or with data
        /// missing from the event map, are skipped.
        /// </summary>
        private EventTimeline DecompileEventTimeline(Nucleus.Models.Runtime.EventTimeline timeline, TimelineContext context)
        {
            var editor = new EventTimeline();
            foreach (var key in timeline.Events)
            {
                if (key.Data == null || !context.Events.TryGetValue(key.Data, out var editorEvent))
                {
                    Logs.Warn($"Decompiler: event key at {key.Time} has no event data, skipping");
                    continue;
                }
                if (!editor.Keys.TryFindKeyframe(key.Time, out var keyframe))
                {
                    // New keyframes start with an empty list and step interpolation, so the
                    // non-null Value below is guaranteed.
                    keyframe = editor.Keys.AddKeyframeRef(new Keyframe<List<EditorEventKey>?>(key.Time, new List<EditorEventKey>()) { Interpolation = KeyframeInterpolation.Step });
                }
                keyframe.Value!.Add(new EditorEventKey
                {
                    Event = editorEvent,
                    Int = key.Int,
                    Float = key.Float,
                    String = key.String,
                    Volume = key.Volume,
                    Balance = key.Balance
                });
            }
            return editor;
        }

        /// <summary>
        /// For each recorded atlas path, finds the region and samples its page pixels into an
        /// output image of the size given by GetOffsets. It undoes premultiplied alpha when the
        /// page uses it and writes the image as a PNG under the images directory. Page pixels are
        /// read once per texture and cached for later regions on the same page.
        /// </summary>
        private void ExtractImages(IRuntimeTextureAtlas atlas, HashSet<string> paths, string directory)
        {
            var pixelsByPage = new Dictionary<ITexture, (byte[] Pixels, int Width, int Height)>();
            foreach (var path in paths)
            {
                var region = atlas.GetRegion(path, -1);
                if (region == null)
                {
                    Logs.Warn("Decompiler: atlas has no region '" + path + "'");
                    continue;
                }
                var texture = region.GetTexture();
                if (!pixelsByPage.TryGetValue(texture, out var page))
                {
                    // On failure the page is not cached, so a later region on the same texture
                    // tries the read again.
                    if (!TryReadPixels(texture, out page.Pixels, out page.Width, out page.Height))
                    {
                        Logs.Warn($"Decompiler: can't read pixels for region '{path}' (format {texture.GetFormat()}, cpu image {texture.HasCPUImage()})");
                        continue;
                    }
                    pixelsByPage[texture] = page;
                }

                region.GetBounds(out var x, out var y, out var rawWidth, out var rawHeight);
                int offsetX = 0, offsetY = 0, outputWidth = 0, outputHeight = 0;
                region.GetOffsets(ref offsetX, ref offsetY, ref outputWidth, ref outputHeight);
                var rotation = region.GetRotation();
                var flipY = texture.HasPublicFlags(PublicTextureFlags.FlipY);
                var unmultiply = region.GetPage().GetPreMultipliedAlpha();

                // The output starts fully blank. Only the part covered by the packed region,
                // placed at offsetX and offsetY, is filled in.
                var output = Image.GenImageColor(outputWidth, outputHeight, Color.Blank);
                unsafe
                {
                    var destination = (byte*)output.Data;
                    // At 90 or 270 degrees the packed width and height swap places: a raw 20 by 50
                    // region covers 50 by 20 output pixels.
                    var visualWidth = (int)rotation % 180 == 90 ? rawHeight : rawWidth;
                    var visualHeight = (int)rotation % 180 == 90 ? rawWidth : rawHeight;
                    // Loop bounds are clipped to the output image on both sides, and negative
                    // offsets start at zero.
                    var maxY = Math.Min(offsetY + visualHeight, outputHeight);
                    var maxX = Math.Min(offsetX + visualWidth, outputWidth);
                    for (var sourceY = Math.Max(offsetY, 0); sourceY < maxY; sourceY++)
                    {
                        for (var sourceX = Math.Max(offsetX, 0); sourceX < maxX; sourceX++)
                        {
                            // Uses the output pixel centre in normalised coordinates, with
                            // vertical inverted. AtlasUV.RemapMeshUV turns it into a page UV using
                            // the region's bounds, rotation and offsets.
                            var horizontal = (sourceX + 0.5f) / outputWidth;
                            var vertical = 1f - (sourceY + 0.5f) / outputHeight;
                            float pageU = 0f, pageV = 0f;
                            AtlasUV.RemapMeshUV(x, y, rawWidth, rawHeight, rotation, offsetX, offsetY,
                                outputWidth, outputHeight, page.Width, page.Height, horizontal, vertical,
                                ref pageU, ref pageV);
                            // Clamped to the page so edge pixels can't index outside the pixel
                            // array. For textures with FlipY, rows are counted from the other end.
                            var pageX = Math.Clamp((int)(pageU * page.Width), 0, page.Width - 1);
                            var pageYFlipped = Math.Clamp((int)(pageV * page.Height), 0, page.Height - 1);
                            var pageY = flipY ? page.Height - 1 - pageYFlipped : pageYFlipped;
                            // Both buffers are four bytes per pixel, RGBA, in row-major order.
                            var sourceOffset = (pageY * page.Width + pageX) * 4;
                            var destinationOffset = (sourceY * outputWidth + sourceX) * 4;
                            var alpha = page.Pixels[sourceOffset + 3];
                            for (var channel = 0; channel < 3; channel++)
                            {
                                var value = page.Pixels[sourceOffset + channel];
                                // Premultiplication is undone per channel. Value 64 with alpha 128
                                // gives 64*255/128 = 127, capped at 255. Pixels with zero alpha
                                // keep their stored colour.
                                destination[destinationOffset + channel] = unmultiply && alpha > 0
                                    ? (byte)Math.Min(255, value * 255 / alpha)
                                    : value;
                            }
                            destination[destinationOffset + 3] = alpha;
                        }
                    }
                }

                // The region path becomes a relative file path: '/' is turned into the platform
                // separator and ".png" is appended.
                var target = Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar) + ".png");
                // Regions whose path would land outside the images directory are not written, and
                // the image buffer is released before moving on.
                if (!IsInsideDirectory(directory, target))
                {
                    Logs.Warn("Decompiler: region '" + path + "' points outside the images directory, skipping");
                    Image.UnloadImage(ref output);
                    continue;
                }
                // Creates any subfolders named in the region path.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Raylib_cs.Raylib.ExportImage(output, target);
                Image.UnloadImage(ref output);
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form, with an empty directory meaning the current
        /// directory. It appends a trailing separator, so "/out/img/" does not match
        /// "/out/img2/a.png". The comparison ignores case on Windows and macOS only.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string target)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!Path.EndsInDirectorySeparator(root))
            {
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(target);
            var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return full.StartsWith(root, comparison);
        }

        /// <summary>
        /// Returns the texture's size and its pixels as tightly packed RGBA bytes. It prefers the
        /// CPU-side image and otherwise reads back from the GPU. Returns false only when the GPU
        /// readback gives no data.
        /// </summary>
        private static unsafe bool TryReadPixels(ITexture texture, out byte[] pixels, out int w, out int h)
        {
            w = texture.GetWidth();
            h = texture.GetHeight();
            pixels = Array.Empty<byte>();
            if (texture.HasCPUImage())
            {
                // The CPU image is copied, so the reformat below changes only the copy and the
                // texture's own image is left as it was.
                var image = Image.Copy(texture.GetCPUImage());
                if (image.Format != ImageFormat.R8G8B8A8)
                {
                    Image.Reformat(ref image, ImageFormat.R8G8B8A8);
                }
                pixels = new Span<byte>(image.Data, w * h * 4).ToArray();
                Image.UnloadImage(ref image);
                return true;
            }
            var handle = texture.GetTextureHandle();
            IRenderTexture? converted = null;
            // Textures in another format are first drawn into an RGBA render target so the
            // readback can request RGBA bytes.
            if (texture.GetFormat() != ImageFormat.R8G8B8A8)
            {
                converted = CommonDependencies.textures.CreateRenderTexture(w, h, 1, false, ImageFormat.R8G8B8A8);
                Graphics2D.BeginRenderTarget(converted);
                // Blend factors ONE and ZERO for both colour and alpha make the draw replace the
                // target's pixels with the texture's exactly, including alpha.
                Raylib_cs.Rlgl.SetBlendFactorsSeparate((int)GLEnum.ONE, (int)GLEnum.ZERO, (int)GLEnum.ONE, (int)GLEnum.ZERO, (int)GLEnum.FUNC_ADD, (int)GLEnum.FUNC_ADD);
                Graphics2D.SetBlendMode(Raylib_cs.BlendMode.CustomSeparate);
                Graphics2D.SetDrawColor(255, 255, 255, 255);
                Graphics2D.SetTexture(texture);
                Graphics2D.DrawTexturedRectangle(0, 0, w, h, 0f, default, 0f, 0f, 1f, 1f, false, !texture.HasPublicFlags(PublicTextureFlags.FlipY));
                Graphics2D.SetTexture(null);
                Graphics2D.EndRenderTarget(converted);
                handle = converted.GetTextureHandle();
            }
            var data = (byte*)Raylib_cs.Rlgl.ReadTexturePixels(handle, w, h, ImageFormat.R8G8B8A8);
            // The temporary render target is disposed right after readback, before the null check,
            // so it is released on failure too.
            converted?.Dispose();
            if (data == null)
            {
                return false;
            }
            pixels = new Span<byte>(data, w * h * 4).ToArray();
            // The native buffer is freed only after its bytes have been copied into the managed
            // array.
            Raylib_cs.Raylib.MemFree(data);
            return true;
        }
    }
}
