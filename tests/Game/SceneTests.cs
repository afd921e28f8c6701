/*
 * Muse Dash 1 scenes from the stand-in install: the scene store resolves a chart's scene UID to
 * its descriptor, and the scene instance imports the scene object with its behaviours, places the
 * pathways between its road and air markers, scrolls and plays its animators; a UI canvas from the
 * install imports its nodes and plays its clips.
 */
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Scenes;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Scenes;

namespace Tests.Game;

public class SceneTests
{
	private static readonly string Library = ContentTests.Library;

	[Fact]
	public void SceneUIDResolvesThroughTheSceneStore()
	{
		Steam.steam_library.SetValue(Library);
		var scene = (MuseDash1SceneDescriptor)SceneMod.Instance.GetDescriptorByUID("scene/musedash1/scene_02");
		Assert.Equal(new MuseDash1SceneInfo("scene_02", 2, "Retrocity", "0201_boss"), scene.Info);
		Assert.Equal(typeof(MuseDash1SceneInstance), scene.GetRuntimeType());
		Assert.Null(SceneMod.Instance.GetDescriptorByUID("scene/musedash1/scene_99"));
		Assert.Null(SceneMod.Instance.GetActive());
	}

	[Fact]
	public void SceneImportsItsObjectsAndScrolls()
	{
		Steam.steam_library.SetValue(Library);
		MuseDash1SceneInstance scene = new((MuseDash1SceneDescriptor)SceneMod.Instance.GetDescriptorByUID("scene/musedash1/scene_01"), new(PathwayLayout.MuseDash), null!);
		scene.Initialize();
		Assert.Equal(new(-3, 1.28f), scene.GetPathwayPosition(PathwayLayout.MuseDashTop));
		Assert.Equal(0.14f, scene.GetCenterPosition().Y, 5);
		Assert.Equal(new(0, 2.28f), scene.GetPathwayRenderOffset(PathwayLayout.MuseDashTop));

		SceneObject far = scene.Root!.Transform.Children.First(c => c.Object.Name == "far").Object;
		// The scroll group put a copy of its layer a scroll length to each side.
		Assert.Equal([0f, -20f, 20f], far.Transform.Children.Select(c => MathF.Round(c.LocalX)));
		Assert.All(far.Transform.Children, c => Assert.NotNull(c.Object.GetComponent<SceneSpriteRenderer>()));

		// 0.5 steps a second for 1 s over a 20-unit loop.
		scene.Update(1, 1);
		Assert.Equal(0.025f, far.GetComponent<MuseDash1Scrollable>()!.Progress, 5);
		// The sky's default state rises one unit and fades out over 2 s, then loops; the copies play too.
		SceneObject sky = far.Transform.Children[0].Object;
		Assert.Equal("drift", sky.GetComponent<SceneAnimator>()!.CurrentState);
		Assert.Equal((0.5f, 0.5f), (sky.Transform.LocalY, sky.GetColor().W));
		// 2.5 s wraps to 0.5 s, a quarter of the way along the flat-tangent (eased) keys.
		scene.Update(1.5f, 1);
		Assert.Equal(0.15625f, sky.Transform.LocalY, 5);
		scene.Deactivate(null);
		Assert.False(scene.Root.Active);
	}

	[Fact]
	public void CanvasImportsNodesAndPlaysClips()
	{
		Steam.steam_library.SetValue(Library);
		Assert.True(MuseDash1Compatibility.Initialized);
		UnityCanvas canvas = UnityCanvas.Import(MuseDash1Compatibility.StreamingAssets!.FindAssetByName<AssetStudio.GameObject>("PnlTest")!,
			new("test", false, 60, 100, new(1920, 1080), 0.5f));

		CanvasNode text = canvas.Find("Txt");
		Assert.Equal(("FEVER", 30), (text.Text!.Text, text.Text.FontSize));
		Assert.Equal(-20, text.AnchoredPosition.Y);

		Assert.True(canvas.Play("", "SlideIn"));
		Assert.Equal(-100, text.AnchoredPosition.X);
		canvas.Update(0.5f);
		Assert.Equal(-50, text.AnchoredPosition.X, 3);
	}
}
