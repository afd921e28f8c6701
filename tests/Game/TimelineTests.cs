/*
 * The Muse Dash 1 timeline as far as it builds without the scene and character parts: the chart
 * turned into gamemode data, the note life and judgement windows, visibility by time, fever and
 * the grade.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Game;
using CloneDash.Game.Input;
using CloneDash.Game.Statistics;

namespace Tests.Game;

public class TimelineTests
{
	/// <summary>
	/// This is a minimal note that counts its damage, punishment and kill callbacks. It is visible
	/// from 1 s before its hit time to 0.5 s after it.
	/// </summary>
	private sealed class Note(Conductor conductor, double hitTime, EntityInteractivity kind) : RhythmNote(conductor, new ScrollComponent()), ITimeBasedChunkedEntry
	{
		public int Damages, Punishments, Kills;
		public double VisibleFrom => HitTime - 1;
		public double VisibleUntil => HitTime + 0.5;
		protected override bool CanAffectPlayer() => true;
		protected override void OnDamagePlayer() => Damages++;
		protected override void OnKill() => Kills++;
		protected override void OnPunishment() => Punishments++;
		protected override void OnRewardPlayer() { }

		/// <summary>
		/// Init fixes the hit time, kind and windows: perfect is ±0.05 s and great is ±0.08 s.
		/// </summary>
		public Note Init()
		{
			HitTime = hitTime;
			Interactivity = kind;
			PrePerfectRange = PostPerfectRange = 0.05f;
			PreGreatRange = PostGreatRange = 0.08f;
			return this;
		}
	}

	/// <summary>
	/// Notes default to the Press kind.
	/// </summary>
	private static Note NewNote(Conductor c, double time, EntityInteractivity kind = EntityInteractivity.Press) => new Note(c, time, kind).Init();

	[Fact]
	public void ChartBecomesEnemiesAndEventsAtTheirTimes()
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		var data = (MD1_GamemodeData)MuseDash1Compatibility.FindSong("alpha_dawn")!.GetSheet(2)!.GetGamemodeData();

		Assert.Equal(
			[(0.5, MuseDash1EntityType.SINGLE, PathwayLayout.MuseDashBottom), (0.5, MuseDash1EntityType.SINGLE, PathwayLayout.MuseDashTop),
			 (1.25, MuseDash1EntityType.Ground, PathwayLayout.MuseDashBottom), (1.5, MuseDash1EntityType.Structure, PathwayLayout.MuseDashBottom),
			 (2.5, MuseDash1EntityType.Piano, PathwayLayout.MuseDashBottom), (3.25, MuseDash1EntityType.HpBonus, PathwayLayout.MuseDashTop),
			 (3.5, MuseDash1EntityType.ScoreBonus, PathwayLayout.MuseDashBottom)],
			data.Entities.Select(e => (e.HitTime, e.Type, e.Pathway.First)));
		// Entity 4 is the Piano at 2.5 s, the hold, with a length of 0.5 s.
		var hold = data.Entities[4];
		Assert.Equal((0.5, 1.5), (hold.Length, hold.ShowTime));
		// On the hold, the early perfect and great ranges together come to 0.08 s.
		Assert.Equal(0.08, hold.LeftPerfectRange + hold.LeftGreatRange, 6);
		// The HpBonus at index 5 carries the chart's heart health.
		Assert.Equal(MD1_SongChart.HEART_HEALTH, data.Entities[5].Health);
		Assert.Equal((EventType.BossAction, 1.0, "in"), (data.Events.Single().Type, data.Events[0].Time, data.Events[0].BossAction));
		Assert.Equal((2.25, "scene/musedash1/scene_02"), (data.SceneChanges.Single().Time, data.SceneChanges[0].SceneUID));
	}

	[Theory]
	[InlineData(0.06, EarlyLate.Early)]
	[InlineData(-0.06, EarlyLate.Late)]
	public void PressInsideGreatButOutsidePerfectIsGreat(double timeUntilHit, EarlyLate earlyLate)
	{
		// A timeUntilHit of 0.06 lies past the 0.05 perfect window but inside the 0.08 great
		// window. A positive value is a press before the hit (Early), and a negative one a press
		// after it (Late).
		PollResult result = PollResult.Create(NewNote(new Conductor(), 1), timeUntilHit);
		Assert.Equal((true, false, earlyLate), (result.Hit, result.IsPerfect, result.EarlyLate));
	}

	[Fact]
	public void MissDamagesAndPunishesOncePassDoesNeither()
	{
		var conductor = new Conductor();
		Note missed = NewNote(conductor, 1), passed = NewNote(conductor, 1, EntityInteractivity.Avoid);
		missed.Miss();
		// The second Miss must not count again, so Damages and Punishments stay at 1.
		missed.Miss();
		// Passing an Avoid note kills it without damaging or punishing.
		passed.Pass();
		Assert.Equal((1, 1, 0, true), (missed.Damages, missed.Punishments, missed.Kills, missed.Dead));
		Assert.Equal((0, 0, 1, true), (passed.Damages, passed.Punishments, passed.Kills, passed.Dead));
		// Reset clears both the dead flag and the record of damage.
		missed.Reset();
		Assert.False(missed.Dead || missed.DidDamagePlayer);
	}

	[Fact]
	public void ChunkedManagerFindsWhatIsVisibleAtATime()
	{
		var conductor = new Conductor();
		var manager = new TimeBasedChunkedManager<Note>();
		Note early = NewNote(conductor, 0.9), late = NewNote(conductor, 3.2);
		manager.Add(early);
		manager.Add(late);
		// At 1.2 s the early note (visible −0.1 to 1.4) is shown and the late one (2.2 to 3.7) is
		// not.
		manager.Rebuild(1.2);
		Assert.Equal([early], manager.GetLastVisible().ToArray());
		manager.Rebuild(2.5);
		Assert.Equal([late], manager.GetLastVisible().ToArray());
		// At 5 s nothing is visible, yet GetLast still returns the late note.
		manager.Rebuild(5);
		Assert.Empty(manager.GetLastVisible().ToArray());
		Assert.Same(late, manager.GetLast());
	}

	[Fact]
	public void FeverFillsFromPerfectsAndGreatsAndIsNotSpentWhileActive()
	{
		var conductor = new Conductor();
		// A max of 3 lets three adds fill the gauge.
		var quirks = new MuseDash1GameplayQuirks { MaxFever = 3 };
		var fever = new FeverComponent(conductor, new GameEventManager()) { Max = quirks.MaxFever, Duration = quirks.FeverDuration };
		fever.Add(CDUtils.DetermineFever(2, false), 1);
		fever.Add(CDUtils.DetermineFever(1, true), 2);
		Assert.Equal((2f, false), (fever.Value, fever.InFever));
		// The third add fills the gauge at time 3, which starts fever.
		fever.Add(CDUtils.DetermineFever(1, true), 3);
		Assert.True(fever.InFever);
		conductor.ForceTimeTo(4);
		// While fever is active, consuming takes nothing and returns 0.
		Assert.Equal(0, fever.Consume(1));
		// At 0.1 s past the fever's duration from time 3, Think ends fever and empties the gauge.
		conductor.ForceTimeTo(3 + quirks.FeverDuration + 0.1);
		fever.Think(default!);
		Assert.Equal((0f, false), (fever.Value, fever.InFever));
	}

	/// <summary>
	/// Each value given is the lowest accuracy that still earns its grade; 59.9 falls just under C.
	/// </summary>
	[Theory]
	[InlineData(95, StatisticsGrade.SS)]
	[InlineData(90, StatisticsGrade.S)]
	[InlineData(80, StatisticsGrade.A)]
	[InlineData(70, StatisticsGrade.B)]
	[InlineData(60, StatisticsGrade.C)]
	[InlineData(59.9, StatisticsGrade.D)]
	public void GradeBoundaries(double accuracy, StatisticsGrade grade) => Assert.Equal(grade, StatisticsData.GradeOf(accuracy));

	[Fact]
	public void StatisticsCountNotesByOutcome()
	{
		var conductor = new Conductor();
		Note perfect = NewNote(conductor, 1), great = NewNote(conductor, 2), missed = NewNote(conductor, 3), gear = NewNote(conductor, 4, EntityInteractivity.Avoid);
		var stats = new StatisticsData(null);
		foreach (Note n in new[] { perfect, great, missed, gear })
			stats.RegisterEnemy(n);
		// The perfect flag is set before Kill, so the kill is counted as a perfect.
		perfect.WasHitPerfect = true;
		perfect.Kill();
		// A precision of −0.06 lands outside perfect and counts as a Late great.
		great.HitPrecision = -0.06;
		great.Kill();
		missed.Miss();
		gear.Pass();
		Assert.Equal((1, 1, 1, 1, 0, 1), (stats.Perfects, stats.Greats, stats.Passes, stats.Misses, stats.Earlys, stats.Lates));
		// 62.5 lies between 60 and 70, which gives C, and the one miss rules out a full combo.
		Assert.Equal(62.5, stats.Accuracy);
		Assert.Equal((StatisticsGrade.C, false), (stats.Grade, stats.CalculateFullCombo()));
	}
}
