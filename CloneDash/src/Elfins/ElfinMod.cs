/*
 * Tracks the equipped elfin as an active-mod store tied to the elfin console variable, which is
 * archived and sent as user info. It also adds two console commands that report on the store. The
 * static constructor creates the variable before it reads Instance, so the variable is not null if
 * that read runs the instance constructor and BindConVar.
 */
using CloneDash.Common.Compatibility;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Common;
using Nucleus.Common.Commands;
using Nucleus.Common.Input;
namespace CloneDash.Elfins;

/// <summary>
/// Singleton manager that keeps track of what Elfin the player currently has equipped.
/// </summary>
[MarkForStaticConstruction]
public sealed class ElfinMod : ActiveModStore<IElfinProvider, IElfinDescriptor>
{
    /// <summary>
    /// Current Selected Elfin.
    /// </summary>
    public static ConVar elfin;


    /// <summary>
    /// Static Reference to Instance for easy access.
    /// </summary>
    public static ElfinMod Instance => ModStores.Get<ElfinMod>();

    static ElfinMod()
    {
        elfin = new ConVar("elfin", "", FCvar.ARCHIVE | FCvar.USERINFO, "Your elfin.");
        // The discarded read makes the store get fetched during static construction, not first
        // when a command runs.
        _ = Instance;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    public ElfinMod() : base("Elfins", "elfin")
    {
        // Every instance binds the same static variable, so the selection lives in that one
        // ConVar.
        BindConVar(elfin);
    }

    /// <summary>
    /// The command used to get information on the user's current elfin.
    /// </summary>
    /// <param name="cmd">The invokable command.</param>
    /// <param name="args">Arguments given.</param>
    [ConCommand(description: "Your elfins info, based on the Clone Dash Descriptor")]
    public static void elfininfo(ConCommand cmd, in TokenizedCommand args)
    {
        var current = Instance.GetActive();

        // With nothing active, the command prints a single line and stops before it calls any
        // descriptor method.
        if (current == null)
        {
            Logs.Print("No elfin selected.");
            return;
        }

        // Prints a header and then the UID, name and perk of the active descriptor, each on its
        // own indented line.
        Logs.Print("Elfin Info:");
        Logs.Print($"    UID:       {current.GetUniqueID()}");
        Logs.Print($"    Name:      {current.GetName()}");
        Logs.Print($"    Perk:      {current.GetPerk()}");
    }

    /// <summary>
    /// Command used to print all available elfins.
    /// </summary>
    /// <param name="cmd">The command.</param>
    /// <param name="args">Args given for command.</param>
    [ConCommand(description: "Prints all available elfins")]
    public static void elfins(ConCommand cmd, in TokenizedCommand args) => Instance.PrintAll();
}
