/*
 * The rhythm level's core: the conductor's tempo and measure rules.
 */
using CloneDash.Game;

namespace Tests.Game;

public class LevelCoreTests
{
	[Fact]
	public void MeasuresFollowTempoAndTimeSignatureChanges()
	{
		Conductor conductor = new();
		conductor.AddTempoChange(0, 0, 120);
		conductor.AddTempoChange(4, 8, 60);
		conductor.AddTimeSignatureChange(0, 1f);
		conductor.AddTimeSignatureChange(8, 0.75f);

		Assert.Equal(2, conductor.MeasureToSeconds(1));
		Assert.Equal(4, conductor.MeasureToSeconds(2));
		// From beat 8 a measure holds three beats of a second each.
		Assert.Equal(7, conductor.MeasureToSeconds(3));
	}
}
