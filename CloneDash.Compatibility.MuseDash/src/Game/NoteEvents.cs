/*
 * Four positional record structs that implement IGameEvent, so each event is a value type compared
 * by its fields.
 */
using CloneDash.Game.Entities;
using CloneDash.Common;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using Nucleus;
using Nucleus.Common;

namespace CloneDash.Game;

public record struct NoteHitGameEvent(DashEnemy Note, PathwayId Pathway, bool Perfect, double Precision, bool InFever, EarlyLate EarlyLate) : IGameEvent;
public record struct NoteMissedGameEvent(DashEnemy Note) : IGameEvent;
/// <summary>
/// Carries the previous and current sustaining flags together, so a handler can tell a start from a
/// release without keeping its own state.
/// </summary>
public record struct SustainStateChangedGameEvent(SustainBeam Sustain, PathwayId Pathway, bool WasSustainingBefore, bool IsSustainingNow, int SustainCount, bool Completed) : IGameEvent;
public record struct WarningStartGameEvent(DashEnemy Note) : IGameEvent;
