/*
 * Sounds of the install by name: an audio clip asset, played from its WAV data.
 */
using AssetStudio;
using Nucleus.Common.Audio;
using Nucleus.Engine;

namespace CloneDash.Compatibility.MuseDash;

public static partial class MuseDash1Compatibility
{
	/// <summary>The named audio clip of the install, or null when there is none.</summary>
	public static IAudioClip? LoadSoundFromName(Level? level, string name)
		=> Initialized && StreamingAssets?.FindAssetByName<AudioClip>(name) is AudioClip clip
			? new MemoryAudioClip(".wav", clip.GetAudioData())
			: null;
}
