/*
 * Registers a scene-descriptor mod provider under a display name and ID. It lists IDs lazily from
 * the scene infos' map names. It resolves an ID by handing the span and itself to the descriptor's
 * static lookup.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Scenes;
using CloneDash.Scenes;
using System;
using System.Collections.Generic;

namespace CloneDash.Characters
{
    public class MuseDash1SceneProvider
        : ModProvider<ISceneDescriptor>
    {
        public MuseDash1SceneProvider()
            : base("Muse Dash 1", "musedash1")
        {
        }

        public override int GetSortIndex()
        {
            return 10000000;
        }

        public override IEnumerable<string> GetAvailableIDs()
        {
            // This is an iterator, so the scene infos are enumerated only as the caller pulls IDs,
            // and again on each new enumeration.
            foreach (MuseDash1SceneInfo info in MuseDash1SceneInfo.GetScenes()) 
            {
                yield return info.MapName;
            }
        }
        public override ISceneDescriptor? FindByID(ReadOnlySpan<char> id)
        {
            // Passing this provider lets the looked-up descriptor refer back to it; a null result
            // means no scene matched the ID.
            return MuseDash1SceneDescriptor.GetScene(this, id);
        }
    }
}
