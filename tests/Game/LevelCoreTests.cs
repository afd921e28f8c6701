/*
 * The rhythm level's core: the conductor's tempo and measure rules, and a level built by a
 * gamemode keeping time with its music, seeking and finishing.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Data;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Songs;
using CloneDash.Game;
using Microsoft.Extensions.DependencyInjection;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Common.Audio;
using Nucleus.Types;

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

	[Fact]
	public void LevelKeepsTimeWithItsMusicSeeksAndEnds()
	{
		RhythmGameLevel level = new TestGamemode().Load(new TestChart(seconds: 4), new RhythmGameLoadParameters());
		EngineCore.LoadLevel(level);
		List<double> seeks = [];
		level.Component<GameEventManager>().Listen((ref SeekFinishedGameEvent e) => seeks.Add(e.Time));
		Conductor conductor = level.Component<Conductor>();

		for (int i = 0; i < 10; i++)
			level.Frame(default, 0.1);
		Assert.Equal(1, conductor.Time, 3);

		ConsoleSystem.Exec("musicseek 3.5");
		Assert.Equal(3.5, conductor.Time, 3);
		// A seek past the end stops at the song's length.
		ConsoleSystem.Exec("musicseek 60");
		Assert.Equal([3.5, 4], seeks);

		level.Restart();
		for (int i = 0; i < 50; i++)
			level.Frame(default, 0.1);
		Assert.True(level.Component<MusicComponent>().IsComplete);
		Assert.Equal(4, conductor.Time, 3);
	}

	private class TestGamemode() : RhythmGamemode(null!)
	{
		public override string GetName() => "Test";
		public override string GetID() => "test";
		protected override void Compose(RhythmGameLevel level, ServiceCollection parts, ISongChart chart) { }
	}

	private class TestSong() : SimpleModDescriptor("Test Song", "test", null!), ISong
	{
		public SongMetadata FetchMetadata() => new(GetName());
	}

	private class TestChart(double seconds) : ISongChart
	{
		public ISong GetSong() => new TestSong();
		public ChartMetadata FetchMetadata() => new("1");
		public ChartTiming GetTiming() => new([new TempoChange(0, 0, 120)], []);
		public IGamemodeDescriptor GetGamemode() => null!;
		public object GetGamemodeData() => null!;

		/// <summary>Silent 8 kHz 8-bit mono WAV data.</summary>
		public IAudioClip GetAudioTrack()
		{
			int samples = (int)(8000 * seconds);
			MemoryStream wav = new();
			BinaryWriter w = new(wav);
			w.Write("RIFF"u8); w.Write(36 + samples); w.Write("WAVE"u8);
			w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
			w.Write("data"u8); w.Write(samples); w.Write(new byte[samples]);
			return new MemoryAudioClip(".wav", wav.ToArray());
		}
	}
}
