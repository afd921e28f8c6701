/*
 * Locates installed Steam apps in the library folder that the steam_library setting names; with
 * no setting, nothing is looked up and Steam counts as not installed.
 */
using Nucleus;
using Nucleus.Commands;

namespace CloneDash.Common.Compatibility.Valve;

[MarkForStaticConstruction]
public static class Steam
{
    public static readonly ConVar steam_library = new("steam_library", "", FCvar.Archive,
        "The Steam library folder (the one holding steamapps/common) that installed games are read from.");

    /// <summary>
    /// The app's folder, <c>steamapps/common/&lt;installDir&gt;</c> under the library; a relative
    /// library path is taken from the working folder.
    /// </summary>
    public static AppInstall FindApp(string installDir)
    {
        string library = steam_library.GetString().ToString();
        if (string.IsNullOrWhiteSpace(library) || !Directory.Exists(library))
            return new AppInstall(AppStatus.SteamNotInstalled);

        string path = Path.GetFullPath(Path.Combine(library, "steamapps", "common", installDir));
        return Directory.Exists(path) ? new AppInstall(path) : new AppInstall(AppStatus.AppNotInstalled);
    }
}
