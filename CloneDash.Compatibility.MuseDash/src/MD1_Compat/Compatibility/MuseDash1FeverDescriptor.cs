/*
 * Describes one fever by name, passing that name twice to the base. Every fever maps to the
 * standard gamemode UID and runs as MuseDash1FeverRuntime, whatever its name.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;
using Nucleus.Extensions;

namespace CloneDash.MD1_Compat.Compatibility;

public class MuseDash1FeverDescriptor : SimpleModDescriptor, IMuseDash1FeverDescriptor
{
    public readonly string Name;
    public MuseDash1FeverDescriptor(string name, ICloneDashModProvider provider) : base(name, name, provider)
    {
        Name = name;
    }
    
    public IGamemodeDescriptor GetGamemode() => ModStores.Get<GamemodeMod>().GetDescriptorByUID("gamemode/musedash1/standard");
    public Type GetRuntimeType() => typeof(MuseDash1FeverRuntime);
}
