/*
 * Plays a tip animation from a prefab imported by name into a simulated Unity scene. It uses the
 * same import and file-pinning flow as the combo counter, and Play activates the root and plays
 * the animator state with the same name.
 */
using Nucleus.Common.Types;
using Nucleus.ManagedMemory;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using AssetStudio;
using System.Collections.Generic;

namespace CloneDash.Scenes;

public class MuseDash1MultiHitTip : UnitySimScene
{
	private const string NAME = "MultiHitTip";
	private SceneAnimator animator;
	private readonly HashSet<SerializedFile> pinnedFiles = new HashSet<SerializedFile>();

	public void Hide()
	{
		if (root != null)
			root.Active = false;
	}

	public void Initialize()
	{
		root = ImportGameObject(MuseDash1Compatibility.StreamingAssets.FindAssetByName<GameObject>(NAME));
		foreach (SceneObject item in allObjects)
			item.Awake();
		animator = root?.GetComponent<SceneAnimator>();
		if (animator != null)
			animators.Add(animator);
		// Files pinned by LoadMissingFile during the import are released only after the Awake
		// calls.
		foreach (SerializedFile file in pinnedFiles)
			MuseDash1Compatibility.StreamingAssets.Release(file);
		pinnedFiles.Clear();
	}

	public void Play()
	{
		if (root == null)
			return;
		root.Active = true;
		animator?.Play(NAME);
		// Rebuilt after activation, because Render draws from sortedRenderers.
		BuildRenderOrder();
	}

	public void Render()
	{
		foreach (SceneRenderer item in sortedRenderers)
			item.Render(this);
	}

	public void Think(double dt) =>
		RunThinkFuncs(dt);

	protected override bool LoadMissingFile(string fileName) =>
		MuseDash1Compatibility.StreamingAssets.LoadDependenciesContaining(NAME, new HashSet<string> { fileName }, pinnedFiles);
}
