/*
 * A provider of characters, found by the character store, the character it describes, and the
 * instances a character shows in a level, on the main menu, and on the victory and failure screens.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using Nucleus.Types;

namespace CloneDash.Characters;

public interface ICharacterProvider : ICloneDashModProvider<ICharacterDescriptor>;

public interface ICharacterDescriptor : ICloneDashModDescriptor, IContentSource
{
	/// <summary>
	/// Both bases declare it; this one name serves both.
	/// </summary>
	public new string GetName();

	/// <summary>
	/// Changes the rules of a Muse Dash 1 level played with this character.
	/// </summary>
	public void ApplyQuirks(ref MuseDash1GameplayQuirks quirks);

	/// <summary>
	/// The character as the main menu shows it; null when it has none.
	/// </summary>
	public ICharacterMainMenuInstance? CreateMainMenu();

	/// <summary>The character on the victory screen, or null when it has none.</summary>
	public ICharacterVictoryInstance? CreateVictory();

	/// <summary>The character on the failure screen, or null when it has none.</summary>
	public ICharacterFailureInstance? CreateFailure();
}

/// <summary>
/// The character as it plays in a level.
/// </summary>
public interface ICharacterInGameInstance
{
	public ICharacterDescriptor GetCharacter();
}

public interface ICharacterMainMenuExpression;

public interface ICharacterMainMenuInstance : IDisposable
{
	public ICharacterDescriptor GetCharacter();
	public void GetPlayingExpression(out ICharacterMainMenuExpression? exp, out double startTime, out double endTime);
	public void PlayAudio();
	public void StopAudio();
	public void Render(Vector2F offset = default);
	public void Standby();
	public ICharacterMainMenuExpression StartApplyExpression();
	public ICharacterMainMenuExpression StartExpression();
	public void Update();
}

public interface ICharacterVictoryInstance
{
	public ICharacterDescriptor GetCharacter();
	public void Initialize(RhythmGameLevel game);
	public void PlayAudio();
	public void Think();
	public void Render();
}

public interface ICharacterFailureInstance
{
	public ICharacterDescriptor GetCharacter();
	public void Initialize(RhythmGameLevel game);
	public void PlayAudio();
	public void Think();
	public void Render();
}
