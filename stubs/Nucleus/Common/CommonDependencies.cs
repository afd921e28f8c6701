/*
 * Stand-in for the engine: the engine's shared services, reached through one static holder; and
 * the localizer, which keeps display strings by key and language.
 */
using System.Globalization;
using Nucleus.Audio;
using Nucleus.Common.Audio;
using Nucleus.Common.Graphics;

namespace Nucleus.Common;

public static partial class CommonDependencies
{
	public static IAudioSystem audiosystem = new RaylibAudioSystem();
	public static ITextureManager textures = new TextureManager();
	public static readonly Localizer localize = new();
}

public sealed class Localizer
{
	private readonly Dictionary<(string Key, string Language), string> strings = [];

	/// <summary>Adding a key again for the same language replaces its string.</summary>
	public void AddString(ReadOnlySpan<char> key, ReadOnlySpan<char> value, CultureInfo language)
	{
		lock (strings)
			strings[(key.ToString(), language.Name)] = value.ToString();
	}

	/// <summary>The key's string in the current UI language, else in English, else the key itself.</summary>
	public string Find(string key)
	{
		lock (strings)
			return strings.TryGetValue((key, CultureInfo.CurrentUICulture.Name), out string? value)
				|| strings.TryGetValue((key, "en"), out value) ? value : key;
	}
	public string Find(ReadOnlySpan<char> key) => Find(key.ToString());
}
