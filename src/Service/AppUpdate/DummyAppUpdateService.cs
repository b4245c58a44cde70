/*
 * Reports updates as unsupported: the check yields no update and the permission query returns
 * Unavailable, while download and apply throw NotSupportedException rather than doing nothing.
 */
using Spine.Common;

namespace Spine.Service.AppUpdate;

/// <summary>Headless/test service that never downloads or installs anything.</summary>
public class DummyAppUpdateService : IAppUpdateService
{
    public bool IsSupported => false;
    public string CurrentVersion => AppVersion.Current;
    public bool RestartsAutomatically => false;

    /// <summary>
    /// Null is the normal "no update available" result, so callers need no special case for this
    /// service.
    /// </summary>
    public System.Threading.Tasks.Task<AppUpdateCheckResult?> CheckForUpdateAsync(
        System.Threading.CancellationToken ct = default) =>
        System.Threading.Tasks.Task.FromResult<AppUpdateCheckResult?>(null);

    public System.Threading.Tasks.Task<AppUpdatePermissionState> EnsureInstallPermissionAsync(
        System.Threading.CancellationToken ct = default) =>
        System.Threading.Tasks.Task.FromResult(AppUpdatePermissionState.Unavailable);

    /// <summary>
    /// The exception is thrown when the method is called, not stored in a faulted task, because the
    /// expression body throws directly.
    /// </summary>
    public System.Threading.Tasks.Task DownloadUpdateAsync(
        System.IProgress<int> progress,
        System.Threading.CancellationToken ct = default) =>
        throw new System.NotSupportedException("Automatic app updates are not supported on this platform.");

    public System.Threading.Tasks.Task ApplyUpdateAsync(
        System.Threading.CancellationToken ct = default) =>
        throw new System.NotSupportedException("Automatic app updates are not supported on this platform.");
}
