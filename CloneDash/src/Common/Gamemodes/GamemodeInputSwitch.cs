/*
 * Pairs a gamemode input switch's name with its backing console variable.
 */
namespace CloneDash.Common.Gamemodes;

using Microsoft.Extensions.DependencyInjection;

using Nucleus;
using Nucleus.Commands;
using Nucleus.Common.Commands;
using Nucleus.Core;


public sealed record GamemodeInputSwitch(string Name, ConVar ConVar);
