/*
 * The statistics of one play of a chart: the notes it judged (registered as the chart loads and
 * read for their outcome), the score and max combo the HUD uploads, and from those the accuracy
 * and grade.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Songs;

namespace CloneDash.Game.Statistics;

public class StatisticsData(ISongChart? chart)
{
    private readonly List<RhythmNote> enemies = [];
    private StatisticsGrade? dummyGrade;

    public ISongChart? Chart { get; } = chart;
    public MuseDash1GameplayQuirks.AccuracyFn AccuracyFunction = MuseDash1GameplayQuirks.DefaultAccuracy;
    public int Score { get; private set; }
    public int MaxCombo { get; private set; }

    public void RegisterEnemy(RhythmNote enemy) => enemies.Add(enemy);
    public void UploadScore(int score) => Score = score;
    public void UploadMaxCombo(int combo) => MaxCombo = combo;

    private static bool IsHit(RhythmNote note)
        => note.Dead && !note.Missed && note.Interactivity is EntityInteractivity.Press or EntityInteractivity.HoldCritEffect;

    private static bool IsGreat(RhythmNote note) => IsHit(note) && !note.KilledPerfect;

    public int Perfects => enemies.Count(note => IsHit(note) && note.KilledPerfect);
    public int Greats => enemies.Count(IsGreat);
    /// <summary>Avoid notes passed and bonuses collected.</summary>
    public int Passes => enemies.Count(note => note.Dead && !note.Missed
        && note.Interactivity is EntityInteractivity.Avoid or EntityInteractivity.Free);
    /// <summary>Notes let through, and avoid notes that hit the player.</summary>
    public int Misses => enemies.Count(note => note.Missed || note.Interactivity == EntityInteractivity.Avoid && note.DidDamagePlayer);
    public int Earlys => enemies.Count(note => IsGreat(note) && note.HitPrecision > 0);
    public int Lates => enemies.Count(note => IsGreat(note) && note.HitPrecision < 0);

    /// <summary>In percent.</summary>
    public double Accuracy => AccuracyFunction(Perfects, Greats, Passes, Misses);

    public bool CalculateFullCombo() => Misses == 0;

    public StatisticsGrade Grade => dummyGrade ?? GradeOf(Accuracy);

    public static StatisticsGrade GradeOf(double accuracy) => accuracy switch {
        >= 100 => StatisticsGrade.SSS,
        >= 95 => StatisticsGrade.SS,
        >= 90 => StatisticsGrade.S,
        >= 80 => StatisticsGrade.A,
        >= 70 => StatisticsGrade.B,
        >= 60 => StatisticsGrade.C,
        _ => StatisticsGrade.D,
    };

    /// <summary>Statistics with no chart showing the given grade, for trying the victory screen.</summary>
    public static StatisticsData CreateDummy(StatisticsGrade grade) => new(null) { dummyGrade = grade };
}
