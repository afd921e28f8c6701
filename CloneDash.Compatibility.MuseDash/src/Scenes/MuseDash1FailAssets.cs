/*
 * Turns serialized fields of selected Unity MonoBehaviour classes into runtime objects for a fail
 * screen: a like button, barrage lines and texts, grade objects and song-name marquees.
 * MuseDash1CanvasBehaviours.Capture is called once per behaviour with its class name and field
 * data. It resolves object pointers to canvas nodes and keeps the results in lists that reset
 * whenever a different canvas is passed. A marquee measures its text in SetText to choose between
 * a static label and scrolling, and its Update then moves two copies of the text so that one
 * follows the other.
 */
using System.Numerics;
using CloneDash.Compatibility.Unity;
using Nucleus.Common.Audio;

namespace CloneDash.Scenes;

public class MuseDash1BarrageText {
	public CanvasNode Node = null!;
	public Vector2 StartPosition;

	/// <summary>
	/// Requires Node to be set; puts the node back at the anchored position captured from
	/// m_StartPos.
	/// </summary>
	public void Restart() => Node.AnchoredPosition = StartPosition;
}

public class MuseDash1SongNameMarquee {
	private const float GAP = 100;
	private const float START_DELAY = 1;

	public bool Scrolling { get; private set; }

	public CanvasNode Backup = null!;
	public CanvasNode LeftMask = null!;
	public int LongBound;
	public CanvasNode Mask = null!;
	public CanvasNode Middle = null!;
	public CanvasNode RightMask = null!;
	public CanvasNode Simple = null!;
	public float Speed = 70;
	private CanvasImage? maskImage;

	private float offset;

	private float time;
	private float width;

	/// <summary>
	/// Resets offset and time, so each new text scrolls from the start again after the delay.
	/// Scrolling shows Simple, Backup and both masks and hides Middle; a short text does the
	/// reverse. The mask image is cached on the first call, so it can be put back after a short
	/// text has cleared it.
	/// </summary>
	public void SetText(string text) {
		foreach (CanvasNode? canvas in new[] {Middle, Simple, Backup}) {
			if (canvas?.Text != null)
				canvas.Text.Text = text;
		}
		width = Middle?.Text != null ? UnityCanvas.MeasureTextWidth(Middle.Text) : 0;
		Scrolling = width > LongBound;
		offset = 0;
		time = 0;
		if (Middle != null) Middle.Active = !Scrolling;
		foreach (CanvasNode? canvas in new[] {Simple, Backup, LeftMask, RightMask}) {
			if (canvas != null) canvas.Active = Scrolling;
		}
		if (LeftMask != null && RightMask != null) {
			maskImage ??= Mask.Image;
			Mask.Mask = Scrolling;
			Mask.Image = Scrolling ? maskImage : null;
		}
		Place();
	}

	public void Update(float deltaTime) {
		if (!Scrolling) return;
		time += deltaTime;
		// Offset grows by Speed units per second and wraps at width + GAP. For example, with width
		// 300 it wraps at 400, and at offset 380 one second at speed 70 gives 450 % 400 = 50.
		if (time > START_DELAY && width > 0)
			offset = (offset + Speed * deltaTime) % (width + GAP);
		Place();
	}

	private void Place() {
		if (Simple != null) {
			Simple.SizeDelta = Simple.SizeDelta with {X = width};
			Simple.AnchoredPosition = Simple.AnchoredPosition with {X = -offset};
		}
		if (Backup != null) {
			Backup.SizeDelta = Backup.SizeDelta with {X = width};
			// Backup trails Simple by exactly width + GAP. When offset wraps to 0, Simple lands
			// where Backup just was, so the loop shows no jump.
			Backup.AnchoredPosition = Backup.AnchoredPosition with {X = width + GAP - offset};
		}
	}
}

public class MuseDash1LikeButton {
	public string ButtonName = "";
	public CanvasNode Button = null!;
	public CanvasNode? Hide;
	public float HoldTime;
	public CanvasNode? Like;
}

public class MuseDash1CanvasBehaviours {
	public List<CanvasNode> BarrageLines { get; } = new();
	public List<MuseDash1BarrageText> BarrageTexts { get; } = new();
	public List<CanvasNode> GradeObjects { get; } = new();
	public List<MuseDash1SongNameMarquee> Marquees { get; } = new();
	public MuseDash1LikeButton? LikeButton { get; private set; }
	private UnityCanvas? canvas;

	/// <summary>
	/// Returns true only for the five handled class names. Passing a different canvas instance
	/// clears every list and the like button first, so results never mix canvases.
	/// </summary>
	public bool Capture(UnityCanvas canvas, CanvasNode node, AssetStudio.MonoBehaviour behaviour, string className, System.Collections.Specialized.OrderedDictionary data) {
		if (this.canvas != canvas) {
			this.canvas = canvas;
			BarrageLines.Clear();
			BarrageTexts.Clear();
			GradeObjects.Clear();
			LikeButton = null;
			Marquees.Clear();
		}

		switch (className) {
			case "BtnLikeForGameMain": {
				LikeButton = new MuseDash1LikeButton {
					Button = node,
					ButtonName = data["m_ButtonName"] as string ?? "",
					Hide = Resolve(canvas, behaviour, data["imgHide"]),
					HoldTime = Convert.ToSingle(data["m_HoldTime"]),
					Like = Resolve(canvas, behaviour, data["imgLike"])
				};
				node.Notes.Add($"like button: like={LikeButton.Like?.Path} hide={LikeButton.Hide?.Path} button={LikeButton.ButtonName} holdTime={LikeButton.HoldTime}");
				return true;
			}

			case "FailBarrage": {
				if (data["barrages"] is System.Collections.IList barrages) {
					// Pointers that cannot be resolved are skipped. Lines from several FailBarrage
					// behaviours on one canvas add up, and the note lists everything collected so
					// far.
					foreach (System.Collections.Specialized.OrderedDictionary pointer in barrages) {
						CanvasNode? line = Resolve(canvas, behaviour, pointer);
						if (line != null) BarrageLines.Add(line);
					}
				}
				node.Notes.Add("fail barrage: " + string.Join(", ", BarrageLines.Select(line => line.Name)));
				return true;
			}

			case "FailTxtBarrageAnimation": {
				// m_StartPos is cast directly, so missing or differently typed data throws. The
				// behaviour's own node is used when m_RectTransform cannot be resolved.
				System.Collections.Specialized.OrderedDictionary start = (System.Collections.Specialized.OrderedDictionary)data["m_StartPos"];
				MuseDash1BarrageText text = new() {
					Node = Resolve(canvas, behaviour, data["m_RectTransform"]) ?? node,
					StartPosition = new Vector2(Convert.ToSingle(start["x"]), Convert.ToSingle(start["y"]))
				};
				BarrageTexts.Add(text);
				node.Notes.Add($"barrage text: start=({text.StartPosition.X},{text.StartPosition.Y})");
				return true;
			}

			case "GameMainGrade": {
				if (data["gradeObjects"] is System.Collections.IList grades) {
					foreach (System.Collections.Specialized.OrderedDictionary pointer in grades) {
						CanvasNode? grade = Resolve(canvas, behaviour, pointer);
						if (grade != null) GradeObjects.Add(grade);
					}
				}
				node.Notes.Add("grade objects: " + string.Join(", ", GradeObjects.Select(grade => grade.Name)));
				return true;
			}

			case "LongSongNameController": {
				// Unresolved references are stored as null despite the non-nullable fields, which
				// is why the marquee checks each node for null. The controller's own node acts as
				// the mask.
				MuseDash1SongNameMarquee marquee = new() {
					Backup = Resolve(canvas, behaviour, data["m_BackupName"]) ?? null!,
					LeftMask = Resolve(canvas, behaviour, data["m_LMask"]) ?? null!,
					LongBound = Convert.ToInt32(data["m_LongBound"]),
					Mask = node,
					Middle = Resolve(canvas, behaviour, data["m_MidSimpleName"]) ?? null!,
					RightMask = Resolve(canvas, behaviour, data["m_RMask"]) ?? null!,
					Simple = Resolve(canvas, behaviour, data["m_SimpleName"]) ?? null!,
					Speed = Convert.ToSingle(data["m_Speed"])
				};
				Marquees.Add(marquee);
				node.Notes.Add($"song name marquee: middle={marquee.Middle?.Path} simple={marquee.Simple?.Path} backup={marquee.Backup?.Path} longBound={marquee.LongBound} speed={marquee.Speed}");
				return true;
			}

			default:
				return false;
		}
	}

	/// <summary>
	/// Gives null when the pointer is not a dictionary or TryResolve fails; otherwise gives
	/// FindNode's node for the resolved target.
	/// </summary>
	private static CanvasNode? Resolve(UnityCanvas canvas, AssetStudio.MonoBehaviour behaviour, object? pointer) =>
		pointer is System.Collections.Specialized.OrderedDictionary data && canvas.TryResolve(behaviour, data, out AssetStudio.Object? target) ? canvas.FindNode(target!) : null;
}

public record MuseDash1FailAssets(UnityCanvas Canvas, MuseDash1CanvasBehaviours Behaviours, UnityCanvas Text, IAudioClip? Music, IAudioClip? Click, IAudioClip? LikeSound, IAudioClip? UnlikeSound, float FailInShowDelay);
