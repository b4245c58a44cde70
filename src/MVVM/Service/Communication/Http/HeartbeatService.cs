/*
 * Keeps an online JWT session alive by calling the auth service's heartbeat every 30 seconds and
 * ending the session when the server reports it invalid. Start runs only in OnlineJwt mode with a
 * non-blank access token. It stops any earlier loop, bumps _runVersion and launches
 * RunHeartbeatLoopAsync on a fresh CancellationTokenSource. The loop re-reads mode and token on
 * each tick, so a logout is noticed on the next pass. HTTP 401/403 or the statuses
 * session_replaced and not_authenticated lead to InvalidateSession. Other failures and exceptions
 * are retried on the next tick. The version number lets a loop from an earlier Start find out that
 * it has been superseded.
 */
using System.Net.Http;
using Spine.Common.Enums;
using Spine.MVVM.Service.Localization;
using Spine.MVVM.Service.User;
using Spine.Service.Diagnostics;

namespace Spine.MVVM.Service.Communication.Http;

public class HeartbeatService : IHeartbeatService
{
    private readonly IAuthService _authService;
    private readonly IUserService _userService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogManager _logManager;

    /// <summary>
    /// The loop delays before each call, so the first heartbeat goes out one full interval after
    /// Start.
    /// </summary>
    private readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(30);

    private CancellationTokenSource? _cts;
    private Task? _heartbeatTask;

    // start/stop 경쟁 조건을 막기 위한 실행 버전
    private int _runVersion;

    /// <summary>
    /// False before any Start and after Stop, because Stop sets _cts to null.
    /// </summary>
    public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;

    /// <summary>
    /// 하트비트 실패(401/403) 등으로 세션이 무효화되었을 때 발생한다.
    /// </summary>
    public event Action<string>? SessionInvalidated;

    public HeartbeatService(
        IAuthService authService,
        IUserService userService,
        ILocalizationService localizationService,
        ILogManager logManager)
    {
        _authService = authService;
        _userService = userService;
        _localizationService = localizationService;
        _logManager = logManager;
    }

    public void Start()
    {
        // A failed precondition still calls Stop, so calling Start after logout halts any running
        // loop.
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

        Stop(); // 기존 루프가 있으면 중단

        // Taken after Stop's own increment. For example, if the version is 4, Stop makes it 5 and
        // this makes it 6; the new loop captures 6, and any older loop holding 4 or 5 sees the
        // mismatch.
        var runVersion = Interlocked.Increment(ref _runVersion);
        _cts = new CancellationTokenSource();
        // The task is stored but never awaited; the loop ends on its own through cancellation or a
        // version mismatch.
        _heartbeatTask = RunHeartbeatLoopAsync(runVersion, _cts.Token);

        _logManager.AddLog(
            "하트비트 루프 시작",
            LogSource.Server,
            LogLevel.Info);
    }

    public void Stop()
    {
        // 이미 진행 중인 루프/UI 처리 무효화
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

        // The old loop is not awaited, so it may still finish an in-flight request; IsCurrentRun
        // keeps that result from acting.
        _heartbeatTask = null;
    }

    private async Task RunHeartbeatLoopAsync(
        int runVersion,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation during the wait exits without sending a final heartbeat.
                await Task.Delay(_heartbeatInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (!IsCurrentRun(runVersion))
                return;

            if (_userService.SessionMode != AuthSessionMode.OnlineJwt)
            {
                // Stopping from inside the loop cancels this loop's own token and invalidates its
                // version.
                Stop();
                return;
            }

            var accessToken = _userService.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                Stop();
                return;
            }

            ApiResult<HeartbeatResponse> result;

            try
            {
                // An exception here, such as a network error, skips to the next tick without
                // logging.
                result = await _authService.HeartbeatAsync(accessToken);
            }
            catch (Exception)
            {
                continue;
            }

            // Checked again after the await because Stop or a new Start may have run while the
            // request was in flight; without this, a stale response could log out a newer session.
            if (!IsCurrentRun(runVersion) || cancellationToken.IsCancellationRequested)
                return;

            // 네트워크 일시 오류 등은 무시하고 다음 주기에 재시도
            if (!result.IsSuccess || result.Data == null)
            {
                // Only authentication failures end the session; any other failing status, such as
                // 500, falls through to continue.
                if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    result.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    _logManager.AddLog(
                        $"하트비트 인증 실패 (HTTP {(int)result.StatusCode}) → 세션 무효화",
                        LogSource.Server,
                        LogLevel.Warning);

                    InvalidateSession(
                        runVersion,
                        GetString("Heartbeat_SessionInvalidated"));
                    return;
                }

                continue;
            }

            // Normalizes, for example, " Active " to "active"; a null status stays null and
            // reaches the unknown-status log.
            var status = result.Data.status?.Trim().ToLowerInvariant();

            if (status == "session_replaced")
            {
                _logManager.AddLog(
                    "하트비트: session_replaced 감지 → 세션 강제 종료",
                    LogSource.Server,
                    LogLevel.Warning);

                InvalidateSession(
                    runVersion,
                    GetString("Heartbeat_SessionReplaced"));
                return;
            }

            if (status == "not_authenticated")
            {
                _logManager.AddLog(
                    "하트비트: not_authenticated 감지 → 세션 강제 종료",
                    LogSource.Server,
                    LogLevel.Warning);

                InvalidateSession(
                    runVersion,
                    GetString("Heartbeat_NotAuthenticated"));
                return;
            }

            if (status == "active")
            {
                _logManager.AddLog(
                    "하트비트 응답: active",
                    LogSource.Server,
                    LogLevel.Trace);
                continue;
            }

            // Unknown statuses are only logged, and the session and loop keep running.
            _logManager.AddLog(
                $"하트비트: 알 수 없는 상태값 수신 ({status})",
                LogSource.Server,
                LogLevel.Warning);
        }
    }

    /// <summary>
    /// Guarded by version so only the current run can log out. The user is logged out and the loop
    /// stopped before subscribers hear of it.
    /// </summary>
    private void InvalidateSession(int runVersion, string message)
    {
        if (!IsCurrentRun(runVersion))
            return;

        _userService.Logout();
        Stop();
        SessionInvalidated?.Invoke(message);
    }

    private string GetString(string key)
    {
        return _localizationService.GetString(key);
    }

    private bool IsCurrentRun(int runVersion)
    {
        // Volatile.Read lets the loop see increments made by Start or Stop on other threads.
        return runVersion == Volatile.Read(ref _runVersion);
    }
}
