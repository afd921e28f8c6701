/*
 * Shows a multi-hit combo counter. A prefab found by name in the streaming assets is imported into
 * a simulated Unity scene, and the count is drawn as text on top of an object inside that prefab.
 * SetCount steps through animator states: the first positive count plays the start and in states,
 * later counts replay standby, and a count of zero or less plays end and out once before
 * deactivating. Render draws the scene's sorted renderers first, then places the number at the
 * text object's world position, scale and alpha. Initialize must run before SetCount, and Think
 * advances the animations and refreshes the number's texture.
 */
using Nucleus.Common.Types;
using Nucleus.ManagedMemory;
using Nucleus.Types;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using AssetStudio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Color = Nucleus.Common.Types.Color;
using Vector4 = System.Numerics.Vector4;

namespace CloneDash.Scenes;

public class MuseDash1MultiHitCombo : UnitySimScene, IDisposable
{
	private const string NAME = "MultiHitCombo";
	private const string TEXT_NAME = "TxtMultiHitCombo";
	private const float TEXT_SIZE = 0.85f;
	private SceneAnimator dialogAnimator;
	private readonly TextImageRenderItem number = new TextImageRenderItem(0d, 0d, default(Vector2F), 0f, new Vector2F(1f, 1f), "0", "Snaps Taste", new Color(255, 0, 162), null)
	{
		Worldspace = true,
		borderColor = new Color(118, 0, 96),
		BorderSize = 6f,
		DarkenAmount = 0f,
		DesaturateAmount = 0f,
	};
	private readonly HashSet<SerializedFile> pinnedFiles = new HashSet<SerializedFile>();
	private bool showing;
	private SceneObject text;
	private SceneAnimator textAnimator;

	public void Dispose()
	{
		number.Dispose();
	}

	public void Hide()
	{
		showing = false;
		if (root != null)
			root.Active = false;
	}

	public void Initialize()
	{
		root = ImportGameObject(MuseDash1Compatibility.StreamingAssets.FindAssetByName<GameObject>(NAME));
		foreach (SceneObject item in allObjects)
			item.Awake();
		dialogAnimator = root?.GetComponent<SceneAnimator>();
		if (dialogAnimator != null)
			animators.Add(dialogAnimator);
		text = allObjects.FirstOrDefault(obj => obj.Name == TEXT_NAME);
		textAnimator = text?.GetComponent<SceneAnimator>();
		if (textAnimator != null)
			animators.Add(textAnimator);
		// Files loaded through LoadMissingFile stay pinned while the import and the Awake calls
		// run, and are released once they are done.
		foreach (SerializedFile file in pinnedFiles)
			MuseDash1Compatibility.StreamingAssets.Release(file);
		pinnedFiles.Clear();
	}

	public void Render(IShader shader)
	{
		foreach (SceneRenderer item in sortedRenderers)
			item.Render(this);
		// The number follows the text object, so it is skipped whenever that object is inactive in
		// the hierarchy.
		if (text == null || !IsActiveInHierarchy(text))
			return;
		Vector4 color = text.GetColor();
		text.Transform.GetWorldPosition(out float x, out float y, out _);
		text.Transform.GetWorldScale(out float scaleX, out float scaleY);
		// Skips the number when the object is fully transparent or has zero scale.
		if (color.W <= 0f || scaleX == 0f || scaleY == 0f)
			return;
		number.StartPosition = new Vector2F(x, y);
		number.StartScale = new Vector2F(scaleX * TEXT_SIZE, scaleY * TEXT_SIZE);
		// Only the text object's alpha carries over; the colour itself is set to white every
		// frame.
		number.Color = new Color(255, 255, 255, (int)(color.W * 255f));
		number.Render(0.0, shader);
	}

	public void SetCount(int count)
	{
		if (root == null || text == null)
			return;

		if (count >= 1)
		{
			// Start and in are played only on the first count after hiding, which is also the only
			// time render order is rebuilt after the root is activated.
			bool wasHidden = !showing;
			showing = true;
			number.Text = $"{count}";
			root.Active = true;
			text.Active = true;
			Play(dialogAnimator, wasHidden ? "MultiHitDialogStart" : "MultiHitDialogStandby");
			Play(textAnimator, wasHidden ? "MultiHitComboCounterIn" : "MultiHitComboCounterStandby");
			if (wasHidden)
				BuildRenderOrder();

			return;
		}

		if (showing)
		{
			showing = false;
			Play(dialogAnimator, "MultiHitDialogEnd");
			Play(textAnimator, "MultiHitComboCounterOut");
			return;
		}

		// Once hidden, a count of zero or less deactivates the text. The root stays active while
		// the dialog animator's current state is still the end state.
		text.Active = false;
		if (dialogAnimator?.CurrentState != "MultiHitDialogEnd")
			root.Active = false;
	}

	public void Think(double dt)
	{
		RunThinkFuncs(dt);
		number.DetermineRenderTexture();
	}

	/// <summary>
	/// Loads the dependencies of the named asset that contain the missing file and adds them to
	/// pinnedFiles.
	/// </summary>
	protected override bool LoadMissingFile(string fileName) =>
		MuseDash1Compatibility.StreamingAssets.LoadDependenciesContaining(NAME, new HashSet<string> { fileName }, pinnedFiles);

	private static void Play(SceneAnimator animator, string state)
	{
		animator?.Play(state);
		// Evaluating at 0 right after the switch applies the state's first frame before the next
		// Think.
		animator?.Evaluate(0f);
	}
}
