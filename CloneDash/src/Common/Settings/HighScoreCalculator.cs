/*
 * Declares a high-score record holding its time, its score and the previous best, and a store that
 * keeps lists of these under string keys: one record per clear, keyed by the chart (its song's
 * unique ID and its difficulty), for as long as the game runs.
 */
namespace CloneDash.Common.Settings;

using CloneDash.Common.Songs;

using System;
using System.Collections.Generic;
using System.Linq;

public class HighScore
{
	public DateTime Time;
	public int Score;
	public int PreviousHighScore;
}

public class LocalHighScoreSystem
{
	static readonly Dictionary<string, List<HighScore>> highScores = new();

	static string Key(ISongChart chart) => $"{chart.GetSong().GetUniqueID()}#{chart.FetchMetadata().Difficulty}";

	/// <summary>The best score of the chart's clears, 0 before its first.</summary>
	public static int GetHighScore(ISongChart chart)
	{
		return highScores.TryGetValue(Key(chart), out var scores) ? scores.Max(score => score.Score) : 0;
	}

	public static void SetHighScore(ISongChart chart, int score)
	{
		int previous = GetHighScore(chart);
		if (!highScores.TryGetValue(Key(chart), out var scores))
			highScores[Key(chart)] = scores = new();
		scores.Add(new HighScore { Time = DateTime.UtcNow, Score = score, PreviousHighScore = previous });
	}
}
