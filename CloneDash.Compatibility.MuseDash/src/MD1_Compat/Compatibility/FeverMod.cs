/*
 * Sets up the store of selectable fevers. The static constructor forces Instance to resolve
 * through ModStores. The instance constructor binds the archived, level-overridable "fever"
 * console variable to the store, and the "fevers" command prints every available fever.
 */
using CloneDash.Common.Compatibility;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Common.Commands;

namespace CloneDash.MD1_Compat.Compatibility;

[MarkForStaticConstruction]
public sealed class FeverMod : ActiveModStore<IMuseDash1FeverProvider, IMuseDash1FeverDescriptor>
{
    public static FeverMod Instance => ModStores.Get<FeverMod>();

    public static ConVar fever = new ConVar("fever", "fever/musedash1/battle_fever", FCvar.Archive | FCvar.LevelOverride, "Your fever.");
    public static ConCommand fevers = new ConCommand("fevers", (ConCommand _, in TokenizedCommand _) => Instance.PrintAll(), "Prints all available fevers");
    
    static FeverMod()
    {
        // Reading Instance here makes the store resolve as soon as the type is statically
        // constructed, instead of on first use.
        _ = Instance;
    }
    
    public FeverMod() : base("Fevers", "fever")
    {
        BindConVar(fever);
    }
}
