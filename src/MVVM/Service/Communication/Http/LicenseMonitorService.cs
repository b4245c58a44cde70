/*
 * Periodically verifies after an online login that the account and platform license are still
 * valid. It raises LicenseInvalidated or LicenseRestored only when the verdict changes. Start
 * requires OnlineJwt mode, a non-blank token and reported internet availability; it resets the
 * baseline, bumps _runVersion and starts a loop that checks at once and then every 30 seconds.
 * Checks are skipped while offline, and failed profile or license queries count as valid, so
 * network trouble never invalidates. CheckLicenseValidityAsync yields a localized reason or null,
 * and ExecuteSingleCheckAsync compares that with _lastKnownValidState. Stop and Start share
 * _runVersion so that stale checks discard their results.
 */
using Spine.Common.Enums;
using Spine.MVVM.Service.Localization;
using Spine.MVVM.Service.User;
using Spine.Service.Diagnostics;

namespace Spine.MVVM.Service.Communication.Http;

public interface ILicenseMonitorService
{
    bool IsRunning { get; }

    void Start();
    void Stop();

    event Action<string>? LicenseInvalidated;
    event Action? LicenseRestored;
}

/// <summary>
/// 로그인 이후 라이선스 상태를 주기적으로 점검하는 서비스.
/// - SUSPENDED / PENDING_APPROVAL 계정, LICENSE_ASSIGNED가 아닌 계정은 무효 처리한다.
/// - 현재 플랫폼의 permission_code에 해당하는 활성 라이선스가 있어야 하며,
///   만료일이 없거나 지난 라이선스는 만료로 본다.
/// </summary>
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

    // start/stop 경계에서 오래된 작업이 상태를 덮어쓰지 않도록 방어
    private int _runVersion;

    // null = 아직 기준 상태 미수집
    private bool? _lastKnownValidState;

    /// <summary>
    /// False before any Start and after Stop, because Stop sets _cts to null.
    /// </summary>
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

        var token = _userService.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            Stop();
            return;
        }

        // Unlike the heartbeat, Start also needs connectivity to be reported available at call
        // time; otherwise it stops and does not start a loop.
        if (!_connectivityService.IsInternetAvailable)
        {
            Stop();
            return;
        }

        Stop(); // 기존 루프가 있으면 중단

        // Cleared so that the first check of this run is treated as the baseline.
        _lastKnownValidState = null;

        var runVersion = Interlocked.Increment(ref _runVersion);
        _cts = new CancellationTokenSource();
        _monitorTask = RunMonitorLoopAsync(runVersion, _cts.Token);

        _logManager.AddLog(
            "라이선스 감시 시작",
            LogSource.Server,
            LogLevel.Info);
    }

    public void Stop()
    {
        // 실행 중 루프/예외 경계에서 UI 이벤트 무효화
        Interlocked.Increment(ref _runVersion);

        if (_cts != null)
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
                // 무시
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

    private async Task RunMonitorLoopAsync(
        int runVersion,
        CancellationToken cancellationToken)
    {
        // The first check runs immediately, without waiting for an interval.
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

    private async Task ExecuteSingleCheckAsync(
        int runVersion,
        CancellationToken cancellationToken)
    {
        if (!IsCurrentRun(runVersion))
            return;

        // 로그인 상태가 아니면 감시 대상 아님
        if (_userService.SessionMode != AuthSessionMode.OnlineJwt)
        {
            // Stopping from inside the loop cancels this run's token and bumps the version.
            Stop();
            return;
        }

        // 실제 인터넷 불가능 상태면 이벤트를 발생시키지 않는다.
        // 서버 점검/네트워크 단절이 라이선스 실패로 오인되는 문제를 방지한다.
        if (!_connectivityService.IsInternetAvailable)
        {
            // Offline ticks leave the baseline untouched, so a change is detected on the next
            // online tick.
            return;
        }

        var accessToken = _userService.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            Stop();
            return;
        }

        // Any exception inside this try, including one thrown by an event subscriber, is
        // swallowed; state assigned before the throw stays assigned, and the next tick retries.
        try
        {
            var invalidReason = await CheckLicenseValidityAsync(accessToken);

            // Checked again after the await because Stop or a new Start may have run meanwhile,
            // and a stale verdict must not raise events.
            if (!IsCurrentRun(runVersion) || cancellationToken.IsCancellationRequested)
                return;

            // A null, empty or whitespace reason counts as valid.
            var isValid = string.IsNullOrWhiteSpace(invalidReason);

            // 첫 점검: 기준 상태 저장
            if (_lastKnownValidState == null)
            {
                _lastKnownValidState = isValid;

                // 첫 점검 시 무효 상태면 즉시 로그아웃 이벤트를 발생시킨다.
                if (!isValid && !string.IsNullOrWhiteSpace(invalidReason))
                {
                    _logManager.AddLog(
                        $"라이선스 무효 감지: {invalidReason}",
                        LogSource.Server,
                        LogLevel.Warning);

                    // On the first check an invalid license is reported even though there was no
                    // earlier valid state.
                    LicenseInvalidated?.Invoke(invalidReason);
                }
                else
                {
                    _logManager.AddLog(
                        "라이선스 유효 확인",
                        LogSource.Server,
                        LogLevel.Trace);
                }

                return;
            }

            // 유효 -> 무효
            if (_lastKnownValidState.Value && !isValid)
            {
                // Updated before raising the event, so later invalid results do not raise it
                // again.
                _lastKnownValidState = false;

                _logManager.AddLog(
                    $"라이선스 무효 감지: {invalidReason}",
                    LogSource.Server,
                    LogLevel.Warning);

                LicenseInvalidated?.Invoke(
                    invalidReason ?? GetString("LicenseMonitor_Invalid_Default"));
                return;
            }

            // 무효 -> 유효
            if (!_lastKnownValidState.Value && isValid)
            {
                _lastKnownValidState = true;

                _logManager.AddLog(
                    "라이선스 복구 감지",
                    LogSource.Server,
                    LogLevel.Info);

                // Raised only after a previous invalid verdict within the same run.
                LicenseRestored?.Invoke();
                return;
            }

            // Reached when the verdict is unchanged in either direction; no event fires, so an
            // invalid license is reported once until it becomes valid again.
            _lastKnownValidState = isValid;

            _logManager.AddLog(
                "라이선스 유효 확인",
                LogSource.Server,
                LogLevel.Trace);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 계정 상태 → 플랫폼 라이선스 순서로 검사한다.
    /// 반환값은 무효 사유이며, null이면 유효로 본다.
    /// </summary>
    private async Task<string?> CheckLicenseValidityAsync(string accessToken)
    {
        // 1) 프로필 조회로 계정 상태 확인
        var profileResult = await _profileService.GetProfileAsync(accessToken);

        // A failed profile query yields null, which the caller counts as valid.
        if (!profileResult.IsSuccess
            || profileResult.Data == null
            || profileResult.Data.data == null)
        {
            // 프로필 조회 자체 실패(일시적 오류 등)는 라이선스 무효로 판단하지 않는다.
            return null;
        }

        var profile = profileResult.Data.data!;
        // Applied on every successful check, even when the license later turns out invalid.
        _userService.ApplyProfile(profile);

        // Trimmed and upper-cased, so "license_assigned " matches "LICENSE_ASSIGNED"; a null
        // status stays null.
        var accountStatus = profile.status?.Trim().ToUpperInvariant();

        // 계정 자체가 유효하지 않으면 판정 종료
        if (accountStatus == "SUSPENDED")
            return GetString("LicenseMonitor_Invalid_AccountSuspended");

        if (accountStatus == "PENDING_APPROVAL")
            return GetString("LicenseMonitor_Invalid_PendingApproval");

        // Any other status, null included, is invalid.
        if (accountStatus != "LICENSE_ASSIGNED")
            return GetString("LicenseMonitor_Invalid_NoValidAccountLicense");

        // 2) 플랫폼 라이선스 활성 상태 검사
        var licenseResult = await _licenseService.GetMyLicensesAsync(accessToken);
        // A failed license list query likewise yields null, which counts as valid.
        if (!licenseResult.IsSuccess || licenseResult.Data == null || licenseResult.Data.licenses == null)
        {
            // 라이선스 목록 조회 일시 실패는 라이선스 무효로 판단하지 않는다.
            return null;
        }

        // "WINDOW" on Windows and on unrecognized platforms, "LINUX" on Linux.
        var requiredCode = PlatformPermission.GetRequiredPermissionCode();

        // Permission codes are compared case-insensitively.
        var allMatched = licenseResult.Data.licenses
            .Where(x => string.Equals(
                x.permission_code,
                requiredCode,
                StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (allMatched.Count == 0)
            return Format("LicenseMonitor_Invalid_NoPlatformLicense", requiredCode);

        // Among active matches, the latest expires_at wins. Null sorts below any date, so with one
        // dated and one undated license the dated one is picked.
        var picked = allMatched
            .Where(x => string.Equals(x.status, "active", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.expires_at)
            .FirstOrDefault();

        if (picked == null)
            return GetString("LicenseMonitor_Invalid_NoActiveLicense");

        // A picked license with no expiry counts as expired; this happens only when no active
        // match has a date.
        if (!picked.expires_at.HasValue)
            return GetString("LicenseMonitor_Invalid_LicenseExpired");

        // An expiry equal to the current UTC instant already counts as expired.
        if (picked.expires_at.Value.ToUniversalTime() <= DateTime.UtcNow)
            return GetString("LicenseMonitor_Invalid_LicenseExpired");

        return null;
    }

    private string GetString(string key)
    {
        return _localizationService.GetString(key);
    }

    private string Format(string key, params object[] args)
    {
        return _localizationService.Format(key, args);
    }

    private bool IsCurrentRun(int runVersion)
    {
        // Volatile.Read lets a check running on another thread see the bump made by Stop or Start.
        return runVersion == Volatile.Read(ref _runVersion);
    }
}
