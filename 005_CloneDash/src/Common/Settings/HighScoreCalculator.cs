/*
 * Declares a high-score record holding its time, its score and the previous best, and a store that
 * keeps lists of these under string keys.
 */
namespace CloneDash.Common.Settings;

using CloneDash.Common.Songs;

using System;
using System.Collections.Generic;

public class HighScore
{
	public DateTime Time;
	public int Score;
	public int PreviousHighScore;
}

public class LocalHighScoreSystem
{
	readonly Dictionary<string, List<HighScore>> highScores = new();

	public static int GetHighScore(ISongChart chart)
	{
		return 0;
	}

	public static void SetHighScore(ISongChart chart, int score)
	{

	}
}
