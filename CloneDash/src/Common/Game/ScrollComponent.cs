/*
 * Combines the registered scroll modifiers for a note. The speed is the note's own speed
 * multiplied by every modifier's factor. The time remap comes from the first modifier, in add
 * order, that supplies one.
 */
namespace CloneDash.Common.Game;

using System.Collections.Generic;

public class ScrollComponent {
	private readonly List<ScrollModifier> modifiers = new();

	public T Add<T>(T modifier) where T : ScrollModifier {
		this.modifiers.Add(modifier);
		return modifier;
	}

	public TimeRemap GetRemap(IScrollable note) {
		foreach (var modifier in this.modifiers) {
			var remap = modifier.GetRemap(note);
			if (remap != null) {
				return remap;
			}
		}

		return null;
	}

	public double GetScrollSpeed(IScrollable note) {
		var speed = note.ScrollSpeed;
		foreach (var modifier in this.modifiers) {
			speed *= modifier.GetSpeedFactor(note);
		}

		return speed;
	}
}
