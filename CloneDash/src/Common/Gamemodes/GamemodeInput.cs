/*
 * One gamemode input: its name, binding set, action and colour.
 */
namespace CloneDash.Common.Gamemodes;

using CloneDash.Game.Input;

using Nucleus.Common.Types;

using System.Numerics;

public sealed record GamemodeInput(string Name, string Set, InputAction Action, Color Color);
