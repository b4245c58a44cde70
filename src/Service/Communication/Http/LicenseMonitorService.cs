/*
 * Every 30 seconds during an online JWT session, checks whether the account still holds a usable
 * license and reports changes through LicenseInvalidated and LicenseRestored. Each check loads the
 * profile, applies it to IUserService and checks the account status. It then loads the license
 * list and looks for an active, unexpired license matching the platform permission code. A check
 * yields null when the license is valid, or a localized reason when it is not, and only changes in
 * validity raise events.
 */
using Spine.Common.Enums;
using Spine.Service.Diagnostics;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http;

public class LicenseMonitorService : ILicenseMonitorService
{
    private readonly IUserService _userService;
    private readonly IProfileService _profileService;
    private readonly ILicenseService _licenseService;
    private readonly IConnectivityService _connectivityService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogManager _logManager;
    private readonly TimeSpan _monitorInterval = TimeSpan.FromSeconds(30);

    private CancellationTokenSource? _cts;
    private Task? _monitorTask;
    private int _runVersion;
    /// <summary>
    /// null means no check has finished since the last Start or Stop. The first result sets it, and
    /// later results raise an event only when it flips.
    /// </summary>
    private bool? _lastKnownValidState;

    public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;
    public event Action<string>? LicenseInvalidated;
    public event Action? LicenseRestored;

    public LicenseMonitorService(
        IUserService userService,
        IProfileService profileService,
        ILicenseService licenseService,
        IConnectivityService connectivityService,
        ILocalizationService localizationService,
        ILogManager logManager)
    {
        _userService = userService;
        _profileService = profileService;
        _licenseService = licenseService;
        _connectivityService = connectivityService;
        _localizationService = localizationService;
        _logManager = logManager;
    }

    public void Start()
    {
        if (_userService.SessionMode != AuthSessionMode.OnlineJwt)
        {
            Stop();
            return;
        }

        if (string.IsNullOrWhiteSpace(_userService.AccessToken))
        {
            Stop();
            return;
        }

        // Monitoring does not start while offline. Once it is running, an offline tick skips that
        // check without stopping the loop.
        if (!_connectivityService.IsInternetAvailable)
        {
            Stop();
            return;
        }

        Stop();

        _lastKnownValidState = null;

        var runVersion = Interlocked.Increment(ref _runVersion);
        _cts = new CancellationTokenSource();
        _monitorTask = RunMonitorLoopAsync(runVersion, _cts.Token);

        _logManager.AddLog("License monitoring started", LogSource.Server, LogLevel.Info);
    }

    public void Stop()
    {
        Interlocked.Increment(ref _runVersion);

        if (_cts != null)
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
            }
        }

        _monitorTask = null;
        _lastKnownValidState = null;
    }

    private async Task RunMonitorLoopAsync(int runVersion, CancellationToken cancellationToken)
    {
        // The first check runs at once, synchronously inside Start up to its first await, and the
        // delay comes only between checks.
        await ExecuteSingleCheckAsync(runVersion, cancellationToken);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_monitorInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await ExecuteSingleCheckAsync(runVersion, cancellationToken);
        }
    }

    private async Task ExecuteSingleCheckAsync(int runVersion, CancellationToken cancellationToken)
    {
        if (!IsCurrentRun(runVersion))
        {
            return;
        }

        if (_userService.SessionMode != AuthSessionMode.OnlineJwt)
        {
            Stop();
            return;
        }

        if (!_connectivityService.IsInternetAvailable)
        {
            return;
        }

        var accessToken = _userService.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            Stop();
            return;
        }

        try
        {
            // A failed profile or license request throws and lands in the catch below. The known
            // state stays untouched, so a temporary outage never fires LicenseInvalidated.
            var currentState = await CheckLicenseValidityAsync(accessToken);

            if (!IsCurrentRun(runVersion) || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var isValidNow = string.IsNullOrWhiteSpace(currentState);

            // On the first result after Start, an invalid state is reported immediately and a
            // valid one is only logged. Listeners therefore hear about a license that is already
            // invalid at startup.
            if (_lastKnownValidState is null)
            {
                _lastKnownValidState = isValidNow;

                if (!isValidNow && !string.IsNullOrWhiteSpace(currentState))
                {
                    _logManager.AddLog($"License invalid detected: {currentState}", LogSource.Server, LogLevel.Warning);
                    LicenseInvalidated?.Invoke(currentState);
                }
                else
                {
                    _logManager.AddLog("License validity confirmed", LogSource.Server, LogLevel.Trace);
                }
                return;
            }

            // Example sequence: a valid check is followed by one returning the suspended reason,
            // which raises LicenseInvalidated once. A further invalid check reaches the end
            // without another event, and the next valid check raises LicenseRestored.
            if (_lastKnownValidState.Value && !isValidNow)
            {
                _lastKnownValidState = false;
                _logManager.AddLog($"License invalid detected: {currentState}", LogSource.Server, LogLevel.Warning);
                LicenseInvalidated?.Invoke(currentState ?? GetString("LicenseMonitor_Invalid_Default"));
                return;
            }

            if (!_lastKnownValidState.Value && isValidNow)
            {
                _lastKnownValidState = true;
                _logManager.AddLog("License recovery detected", LogSource.Server, LogLevel.Info);
                LicenseRestored?.Invoke();
                return;
            }

            _lastKnownValidState = isValidNow;
            _logManager.AddLog("License validity confirmed", LogSource.Server, LogLevel.Trace);
        }
        catch (Exception ex)
        {
        }
    }

    private async Task<string?> CheckLicenseValidityAsync(string accessToken)
    {
        var profileResult = await _profileService.GetProfileAsync(accessToken);

        // Missing profile data is treated as a request failure (thrown), not as an invalid
        // license.
        if (!profileResult.IsSuccess || profileResult.Data?.data == null)
        {
            throw new HttpRequestException("Profile request failed");
        }

        var profile = profileResult.Data.data;
        _userService.ApplyProfile(profile);

        var normalizedStatus = profile.status?.Trim().ToUpperInvariant();

        // Status is compared after trimming and uppercasing, so "suspended" also matches. Any
        // status other than the three checked, including null, is reported as having no valid
        // account license.
        if (normalizedStatus == "SUSPENDED")
        {
            return GetString("LicenseMonitor_Invalid_AccountSuspended");
        }

        if (normalizedStatus == "PENDING_APPROVAL")
        {
            return GetString("LicenseMonitor_Invalid_PendingApproval");
        }

        if (normalizedStatus != "LICENSE_ASSIGNED")
        {
            return GetString("LicenseMonitor_Invalid_NoValidAccountLicense");
        }

        var licenseResult = await _licenseService.GetMyLicensesAsync(accessToken);

        if (!licenseResult.IsSuccess || licenseResult.Data?.licenses == null)
        {
            throw new HttpRequestException("License request failed");
        }

        var requiredCode = PlatformPermission.GetRequiredPermissionCode();

        var matches = licenseResult.Data.licenses
            .Where(x => string.Equals(x.permission_code, requiredCode, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matches.Count == 0)
        {
            return Format("LicenseMonitor_Invalid_NoPlatformLicense", requiredCode);
        }

        // Among active matches the latest expiry wins. Null expiries sort last, so a null is
        // chosen only when no active match has an expiry. For example, one license that expired
        // yesterday and one that expires next month give the later one, so the user counts as
        // valid.
        var selected = matches
            .Where(x => string.Equals(x.status, "active", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.expires_at)
            .FirstOrDefault();

        if (selected == null)
        {
            return GetString("LicenseMonitor_Invalid_NoActiveLicense");
        }

        if (selected.expires_at == null)
        {
            return GetString("LicenseMonitor_Invalid_LicenseExpired");
        }

        // ToUniversalTime treats an Unspecified kind as local time. An expiry equal to the current
        // instant already counts as expired.
        if (selected.expires_at.Value.ToUniversalTime() <= DateTime.UtcNow)
        {
            return GetString("LicenseMonitor_Invalid_LicenseExpired");
        }

        return null;
    }

    private string GetString(string key) => _localizationService.GetString(key);

    private string Format(string key, params object[] args) => _localizationService.Format(key, args);

    private bool IsCurrentRun(int runVersion) => runVersion == Volatile.Read(ref _runVersion);
}
