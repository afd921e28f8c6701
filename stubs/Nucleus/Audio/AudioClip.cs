/*
 * Stand-in for the engine: an audio clip on disk. The length of a WAV file is read from its header,
 * so it is known without an audio device.
 */
using Nucleus.Commands;

namespace Nucleus.Common.Audio;

public class AudioClip : IAudioClip
{
	public string FilePath { get; }
	public double Duration { get; }
	public ConVar? VolumeConVar { get; private set; }

	public AudioClip(string filePath)
	{
		FilePath = filePath;
		Duration = ReadWavDuration(filePath);
	}

	public void BindVolumeToConVar(ConVar convar) => VolumeConVar = convar;

	/// <summary>Seconds of audio in a RIFF/WAVE file: the data chunk's size over the byte rate; 0 for other files.</summary>
	private static double ReadWavDuration(string path)
	{
		using BinaryReader reader = new(File.OpenRead(path));
		if (reader.BaseStream.Length < 12 || new string(reader.ReadChars(4)) != "RIFF")
			return 0;
		reader.ReadInt32();
		if (new string(reader.ReadChars(4)) != "WAVE")
			return 0;
		int byteRate = 0;
		while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
		{
			string id = new(reader.ReadChars(4));
			int size = reader.ReadInt32();
			if (id == "fmt ")
			{
				reader.ReadInt32();
				reader.ReadInt32();
				byteRate = reader.ReadInt32();
				reader.BaseStream.Seek(size - 12, SeekOrigin.Current);
			}
			else if (id == "data")
				return byteRate > 0 ? (double)size / byteRate : 0;
			else
				reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
		}
		return 0;
	}
}
