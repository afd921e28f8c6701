/*
 * Adds one extension method that chains four component registrations onto an engine builder,
 * pairing each audio, file-system, localization and texture interface with an implementation, and
 * returns the builder so callers can keep chaining.
 */
using Nucleus.Common.Audio;
using Nucleus.Common.FileSystem;
using Nucleus.Common.Graphics;
using Nucleus.Common.Localization;
using Nucleus.NewEngine;

namespace Nucleus;

/// <summary>A small helper that decorates <see cref="EngineBuilder"/> for our own use.</summary>
public static class StandardComponents
{
    /// <summary>Registers the standard audio, file system, localization and texture components.</summary>
    public static EngineBuilder WithStandardComponents(
        this EngineBuilder api)
    {
        return api.WithComponent<IAudioSystem, Audio.RaylibAudioSystem>()
            .WithComponent<IFileSystem, Files.FileSystem>()
            .WithComponent<ILocalize, Engine.EngineLocalize>()
            .WithComponent<ITextureManager, ManagedMemory.TextureManager>();
    }
}
