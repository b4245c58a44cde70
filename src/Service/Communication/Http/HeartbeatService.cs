/*
 * Runs a background heartbeat against the auth API for online JWT sessions and ends the session
 * when the server no longer accepts it. Start replaces any earlier loop with a new one tagged by
 * an incremented run version. Stop bumps that version and cancels the token, so a loop still
 * waiting on a request sees that it is stale and exits without touching user state. A 401/403
 * reply, or a session_replaced or not_authenticated status, logs the user out and raises
 * SessionInvalidated.
 */
using System.Net;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http;

public class HeartbeatService : IHeartbeatService
{
    private readonly IAuthService _authService;
    private readonly IUserService _userService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogManager _logManager;
    private readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(30);

    private CancellationTokenSource? _cts;
    private Task? _heartbeatTask;
    /// <summary>
    /// Every Start and Stop increments this generation counter, and a loop acts only while its
    /// captured value still equals it. For example, a loop started as 3 is waiting on
    /// HeartbeatAsync when Stop raises the counter to 4. When the reply arrives, IsCurrentRun(3) is
    /// false and the loop breaks.
    /// </summary>
    private int _runVersion;

    public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;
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
        // Without an online JWT session or a token, Start still calls Stop so that a loop from an
        // earlier session cannot keep running.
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

        Stop();

        var runVersion = Interlocked.Increment(ref _runVersion);
        _cts = new CancellationTokenSource();
        // The loop starts running synchronously here, and because the first pass skips the delay,
        // the first heartbeat request is already issued before Start returns.
        _heartbeatTask = RunHeartbeatLoopAsync(runVersion, _cts.Token);

        _logManager.AddLog("Heartbeat loop started", LogSource.Server, LogLevel.Info);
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

        _heartbeatTask = null;
    }

    private async Task RunHeartbeatLoopAsync(int runVersion, CancellationToken cancellationToken)
    {
        var firstRun = true;

        while (!cancellationToken.IsCancellationRequested)
        {
            // After the first pass, passes are 30 seconds apart. This also applies after a failed
            // or thrown request, because continue comes back to this delay.
            if (!firstRun)
            {
                try
                {
                    await Task.Delay(_heartbeatInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            firstRun = false;

            if (!IsCurrentRun(runVersion))
            {
                break;
            }

            if (_userService.SessionMode != AuthSessionMode.OnlineJwt)
            {
                Stop();
                return;
            }

            // The token is read fresh on each pass, so a token replaced elsewhere is used on the
            // next heartbeat.
            var accessToken = _userService.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                Stop();
                return;
            }

            ApiResult<HeartbeatResponse> result;

            try
            {
                result = await _authService.HeartbeatAsync(accessToken);
            }
            catch (Exception ex)
            {
                // An exception from the call, such as a network failure or a cancellation, does
                // not invalidate the session; the loop waits the interval and tries again.
                continue;
            }

            if (!IsCurrentRun(runVersion) || cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // This runs before the success check, so privacy_agreed is taken from any reply that
            // carried a body, even a failed one, and null counts as false.
            if (result.Data != null)
            {
                _userService.SetPrivacyAgreed(result.Data.privacy_agreed ?? false);
            }

            if (!result.IsSuccess || result.Data == null)
            {
                if (result.StatusCode == HttpStatusCode.Unauthorized ||
                    result.StatusCode == HttpStatusCode.Forbidden)
                {
                    _logManager.AddLog($"Heartbeat authentication failed (HTTP {(int)result.StatusCode}) → invalidating session", 
                        LogSource.Server, LogLevel.Warning);
                    InvalidateSession(runVersion, GetString("Heartbeat_SessionInvalidated"));
                    break;
                }

                // Other failures, such as a 500, keep the session and retry on the next pass.
                continue;
            }

            // Status is trimmed and lowercased, so " Active " matches active. A null status falls
            // through to the unknown-status warning and the loop continues.
            var status = result.Data.status?.Trim().ToLowerInvariant();

            if (status == "session_replaced")
            {
                _logManager.AddLog("Heartbeat: session_replaced detected → forcing session termination", 
                    LogSource.Server, LogLevel.Warning);
                InvalidateSession(runVersion, GetString("Heartbeat_SessionReplaced"));
                break;
            }

            if (status == "not_authenticated")
            {
                _logManager.AddLog("Heartbeat: not_authenticated detected → forcing session termination", 
                    LogSource.Server, LogLevel.Warning);
                InvalidateSession(runVersion, GetString("Heartbeat_NotAuthenticated"));
                break;
            }

            if (status == "active")
            {
                _logManager.AddLog("Heartbeat response: active", LogSource.Server, LogLevel.Trace);
            }
            else
            {
                _logManager.AddLog("Heartbeat: unknown status received (" + status + ")", 
                    LogSource.Server, LogLevel.Warning);
            }
        }
    }

    private void InvalidateSession(int runVersion, string message)
    {
        if (!IsCurrentRun(runVersion))
        {
            return;
        }

        // Logout runs before the event so that handlers already see a logged-out user. Stop bumps
        // the run version, so a second invalidation from the same loop is ignored.
        _userService.Logout();
        Stop();
        SessionInvalidated?.Invoke(message);
    }

    private string GetString(string key) => _localizationService.GetString(key);

    private bool IsCurrentRun(int runVersion) => runVersion == Volatile.Read(ref _runVersion);
}
