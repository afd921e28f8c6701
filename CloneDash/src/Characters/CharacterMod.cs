/*
 * Tracks the played character as an active-mod store tied to the character console variable,
 * archived like the elfin's. The static constructor creates the variable before it reads
 * Instance, so the variable exists when the instance binds it.
 */
using CloneDash.Common.Compatibility;
using Nucleus;
using Nucleus.Commands;

namespace CloneDash.Characters;

[MarkForStaticConstruction]
public sealed class CharacterMod : ActiveModStore<ICharacterProvider, ICharacterDescriptor>
{
	public static ConVar character;

	public static CharacterMod Instance => ModStores.Get<CharacterMod>();

	static CharacterMod()
	{
		character = new ConVar("character", "", FCvar.ARCHIVE | FCvar.USERINFO, "Your character.");
		_ = Instance;
	}

	public CharacterMod() : base("Characters", "character")
	{
		BindConVar(character);
	}
}
