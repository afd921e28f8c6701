/*
 * Keeps a running integer score: Add sums amounts into it, and Reset sets it back to zero.
 */
namespace CloneDash.Common.Game;

public class ScoreComponent : IRhythmGameComponent {
	public int Value { get; private set; }

	public void Add(int score) {
		this.Value += score;
	}

	public void Reset() {
		this.Value = 0;
	}
}
