/*
 * Game events for a finished mash note, with its outcome, and for a full combo.
 */
using System.Diagnostics.CodeAnalysis;
using CloneDash.Common.Game;

namespace CloneDash.Game;

public record struct MashEndGameEvent(DashEnemy Note, bool Success) : IGameEvent;

public record struct FullComboGameEvent : IGameEvent;
