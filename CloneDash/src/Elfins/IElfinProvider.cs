/*
 * A provider of elfins, found by the elfin store, the elfin it describes, and the elfin as the main
 * menu shows it.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using Nucleus.Types;

namespace CloneDash.Elfins;

public interface IElfinProvider : ICloneDashModProvider<IElfinDescriptor>;

public interface IElfinDescriptor : ICloneDashModDescriptor, IContentSource
{
    /// <summary>
    /// Both bases declare it; this one name serves both.
    /// </summary>
    public new string GetName();

    public ReadOnlySpan<char> GetPerk();

    /// <summary>
    /// Whether the character's quirks are left out of a level played with this elfin.
    /// </summary>
    public bool SilencesCharacter();

    public void ApplyQuirks(ref MuseDash1GameplayQuirks quirks);

    /// <summary>The elfin as the main menu shows it.</summary>
    public IElfinMainMenuInstance? CreateMainMenu();
}

public interface IElfinMainMenuInstance : IDisposable
{
    public IElfinDescriptor GetElfin();
    public void Update();
    public void Render(Vector2F offset = default);
}
