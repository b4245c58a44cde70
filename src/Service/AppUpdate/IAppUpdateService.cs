/*
 * Sets out how app updates are checked, downloaded and applied, with an install-permission step
 * that returns AppUpdatePermissionState. Download progress comes back as integers through
 * IProgress<int>, and each async method takes an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Spine.Service.AppUpdate;

public interface IAppUpdateService
{
    bool IsSupported { get; }
    string CurrentVersion { get; }
    bool RestartsAutomatically { get; }

    Task<AppUpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default);
    Task<AppUpdatePermissionState> EnsureInstallPermissionAsync(CancellationToken ct = default);
    Task DownloadUpdateAsync(IProgress<int> progress, CancellationToken ct = default);
    Task ApplyUpdateAsync(CancellationToken ct = default);
}
