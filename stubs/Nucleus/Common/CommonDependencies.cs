/*
 * Stand-in for the engine: the engine's shared services.
 */
using Nucleus.Audio;
using Nucleus.Common.Audio;
using Nucleus.Common.Graphics;

namespace Nucleus.Common;

public static class CommonDependencies
{
	public static IAudioSystem audiosystem = new RaylibAudioSystem();
	public static ITextureManager textures = new TextureManager();
}
