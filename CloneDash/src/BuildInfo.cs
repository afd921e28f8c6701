/*
 * Exposes the build time as a constant ISO 8601 string in UTC.
 */
namespace CloneDash;

/// <summary>
/// Const values are copied into any assembly that references them.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// UTC timestamp of the build.
    /// </summary>
    public const string BuildDate = "2026-11-12T20:16:11.1858326Z";
}
