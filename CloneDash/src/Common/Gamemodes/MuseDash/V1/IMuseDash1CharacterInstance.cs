/*
 * In-game character contract exposing primary and secondary individuals, lifecycle hooks and a
 * jump duration; Prepare defaults to doing nothing.
 */
using CloneDash.Characters;

namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public interface IMuseDash1CharacterInstance : ICharacterInGameInstance {
    IMuseDash1CharacterIndividual GetPrimary();

    IMuseDash1CharacterIndividual GetSecondary();

    void Initialize();

    void Think();

    void Reset();

    void Prepare() {}

    double GetJumpDuration();
}
