namespace Spine.Service.AppUpdate;

/// <summary>Describes an update that can be installed on the current platform.</summary>
public sealed class AppUpdateCheckResult
{
    /// <summary>
    /// New version string that is available (for display, e.g. "2.4.0-beta.2").
    /// </summary>
    public string LatestVersion { get; init; } = string.Empty;

    /// <summary>
    /// Release notes in Markdown supplied by the distribution manifest.
    /// </summary>
    public string? ReleaseNotes { get; init; }

    /// <summary>The downloaded package version code used by Android's native installer.</summary>
    public long? VersionCode { get; init; }
}
