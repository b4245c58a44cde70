/*
 * Checks for, downloads and applies desktop updates through Velopack on Windows and Linux.
 * CheckForUpdateAsync stores the release it finds in _pendingUpdate, which DownloadUpdateAsync and
 * then ApplyUpdateAsync reuse, so a check must run first. A check that finds nothing newer clears
 * it. The UpdateManager is created on first use from the shared base URL and then reused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;
using Spine.Service.Firmware;
using Velopack;

namespace Spine.Service.AppUpdate;

/// <summary>
/// In-app updates via Velopack — Windows and Linux only.
/// </summary>
public class VelopackAppUpdateService : IAppUpdateService
{
    private readonly ILogManager _logManager;
    private UpdateManager? _manager;
    /// <summary>
    /// Set only by a successful check; download and apply both throw InvalidOperationException
    /// while it is null.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    public bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    public bool RestartsAutomatically => true;

    public string CurrentVersion { get; } = Spine.Common.AppVersion.Current;

    public VelopackAppUpdateService(ILogManager logManager)
    {
        _logManager = logManager;
    }

    private UpdateManager Manager => _manager ??= new UpdateManager(AppUpdateEndpoints.UpdateBaseUrl);

    public Task<AppUpdatePermissionState> EnsureInstallPermissionAsync(
        System.Threading.CancellationToken ct = default) =>
        Task.FromResult(AppUpdatePermissionState.NotRequired);

    public async Task<AppUpdateCheckResult?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsSupported)
            return null;

        try
        {
            var manager = Manager;
            // When the running app is not a Velopack install, the method returns null without
            // touching _pendingUpdate.
            if (!manager.IsInstalled)
                return null;

            var update = await manager.CheckForUpdatesAsync();
            if (update == null)
            {
                _pendingUpdate = null;
                return null;
            }

            var latest = update.TargetFullRelease.Version.ToString();
            // Only a version that FirmwareVersionComparer.IsNewer reports as newer than
            // CurrentVersion is offered; otherwise the pending update is cleared.
            if (!FirmwareVersionComparer.IsNewer(latest, CurrentVersion))
            {
                _pendingUpdate = null;
                return null;
            }

            _pendingUpdate = update;
            return new AppUpdateCheckResult
            {
                LatestVersion = latest,
                ReleaseNotes = string.IsNullOrWhiteSpace(update.TargetFullRelease.NotesMarkdown)
                    ? null
                    : update.TargetFullRelease.NotesMarkdown,
            };
        }
        catch (Exception ex)
        {
            // Any failure, including creating the manager, is logged as a warning and reported as
            // "no update"; _pendingUpdate keeps its previous value.
            _logManager.AddLog("Update check failed: " + ex.Message, LogSource.Server, LogLevel.Warning);
            return null;
        }
    }

    public async Task DownloadUpdateAsync(IProgress<int> progress, CancellationToken ct = default)
    {
        var update = _pendingUpdate
            ?? throw new InvalidOperationException("No update to download. CheckForUpdateAsync must be called first.");

        // The null-conditional lets callers pass a null progress reporter.
        await Manager.DownloadUpdatesAsync(update, p => progress?.Report(p), ct);
    }

    public Task ApplyUpdateAsync(CancellationToken ct = default)
    {
        var pending = _pendingUpdate
            ?? throw new InvalidOperationException("No update to apply.");

        // Velopack installs the pending release and restarts, which is why RestartsAutomatically
        // is true. The method is synchronous and ignores ct.
        Manager.ApplyUpdatesAndRestart(pending.TargetFullRelease);
        return Task.CompletedTask;
    }
}
