/*
 * The scene store: scene descriptors from every scene provider, and the scene chosen to replace
 * the charts' own (none unless one is set).
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;

namespace CloneDash.Common.Scenes;

public interface ISceneDescriptor : ICloneDashModDescriptor, IContentSource;

public sealed class SceneMod : ActiveModStore<ICloneDashModProvider<ISceneDescriptor>, ISceneDescriptor>
{
	public static SceneMod Instance => ModStores.Get<SceneMod>();

	public SceneMod() : base("Scenes", "scene") { }
}
