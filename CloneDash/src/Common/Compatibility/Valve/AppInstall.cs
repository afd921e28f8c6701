/*
 * Reports the result of locating an installed app: a path when found, otherwise a status. IsOK
 * yields the path only when a path is present and the status is OK.
 */
using System.Diagnostics.CodeAnalysis;

namespace CloneDash.Common.Compatibility.Valve;

public readonly struct AppInstall(string? path)
{
    public readonly AppStatus Status = AppStatus.OK;

    public readonly string? Path = path;

    public AppInstall(AppStatus status) : this(null)
    {
        Status = status;
    }

    [MemberNotNullWhen(true, nameof(Path))]
    public bool IsOK([NotNullWhen(true)] out string? path, out AppStatus status)
    {
        status = Status;

        if (Path is null || Status != AppStatus.OK)
        {
            path = null;
            return false;
        }

        path = Path;
        return true;
    }
}
