/*
 * Lifecycle hooks for game parts; only Reset lacks a default no-op body.
 */
namespace CloneDash.Common.Game;
public interface IRhythmGameComponent {
	public void Prepare() { }
	public void Load() { }
	public void Reset();

	public void SeekTo(double time) { }
}
