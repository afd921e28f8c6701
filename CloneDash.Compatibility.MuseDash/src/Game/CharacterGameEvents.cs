/*
 * What the character and the elfin tell the level's other parts: an attack and what it polled, a
 * character's skill on a lane, and an elfin's skill effect, placed at X/Y where they are given.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Input;

namespace CloneDash.Game;

public record struct CharacterAttackGameEvent(PathwayId Pathway, bool Air, PollResult Result) : IGameEvent;

public record struct CharacterSkillGameEvent(PathwayId Pathway) : IGameEvent;

public record struct ElfinSkillGameEvent(string Effect, float? X = null, float? Y = null) : IGameEvent;
