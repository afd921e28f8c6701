/*
 * Why an installed app could not be located.
 */
namespace CloneDash.Common.Compatibility.Valve;

public enum AppStatus
{
    OK,
    SteamNotInstalled,
    AppNotInstalled,
}
