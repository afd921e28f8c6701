/*
 * A provider of gamemodes, found by the gamemode store.
 */
using CloneDash.Common.Compatibility;

namespace CloneDash.Common.Gamemodes;

public interface IGamemodeProvider : ICloneDashModProvider<IGamemodeDescriptor>;
