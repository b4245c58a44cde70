/*
 * Tracks whether the internet is actually reachable by combining OS network-change events with a
 * timer that re-checks every five seconds. Start subscribes to the NetworkChange events and starts
 * the timer with no initial delay. Each trigger goes through SafeCheckNowAsync into CheckNowAsync,
 * and SafeCheckNowAsync swallows any exception. A check first asks the OS whether any network is
 * up and only then calls the injected checker. A changed result is logged and raised through
 * InternetAvailabilityChanged. Stop undoes Start, and Dispose calls Stop and then marks the
 * instance unusable.
 */
using System.Net.NetworkInformation;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;

namespace Spine.MVVM.Service.Communication.Http;

/// <summary>
/// OS 네트워크 상태 변경 이벤트와 주기 체크를 기반으로 실제 인터넷 가용성을 추적한다.
/// 네트워크 이벤트 시점과 일정 주기마다 HTTP 연결 테스트를 수행한다.
/// </summary>
public class ConnectivityService : IConnectivityService, IDisposable
{
    private readonly IConnectivityChecker _checker;
    private readonly ILogManager _logManager;

    private Timer? _timer;
    private bool _isStarted;
    /// <summary>
    /// Lock-free guard holding 0 or 1, switched with Interlocked.Exchange, where 1 means a check is
    /// in flight.
    /// </summary>
    private int _isChecking;
    private bool _isInternetAvailable;
    /// <summary>
    /// Stays at MinValue until the first check completes.
    /// </summary>
    private DateTime _lastCheckedAtUtc = DateTime.MinValue;
    private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(5);
    private bool _disposed;

    public bool IsInternetAvailable => _isInternetAvailable;

    public DateTime LastCheckedAtUtc => _lastCheckedAtUtc;

    public event Action<bool>? InternetAvailabilityChanged;

    public ConnectivityService(IConnectivityChecker checker, ILogManager logManager)
    {
        _checker = checker;
        _logManager = logManager;
    }

    public void Start()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ConnectivityService));

        if (_isStarted)
            return;

        _isStarted = true;

        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        // TimerCallback returns void, so this lambda is async void, and its exceptions are caught
        // only because it goes through SafeCheckNowAsync.
        _timer = new Timer(
            async _ => await SafeCheckNowAsync(),
            state: null,
            dueTime: TimeSpan.Zero,
            period: _checkInterval);
    }

    public void Stop()
    {
        if (_disposed)
            return;

        if (!_isStarted)
            return;

        _isStarted = false;

        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        if (_timer != null)
        {
            _timer.Dispose();
            _timer = null;
        }
    }

    public async Task<bool> CheckNowAsync()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ConnectivityService));

        // Overlapping callers do not wait; they get the cached value. For example, a timer tick
        // that arrives during an event-triggered check returns the previous result.
        if (Interlocked.Exchange(ref _isChecking, 1) == 1)
            return _isInternetAvailable;

        try
        {
            var isAvailable = await HasInternetAccessAsync();
            // Updated on every completed check, even when availability did not change.
            _lastCheckedAtUtc = DateTime.UtcNow;
            
            if (_isInternetAvailable != isAvailable)
            {
                _isInternetAvailable = isAvailable;

                var message = _isInternetAvailable
                    ? "인터넷 연결됨"
                    : "인터넷 연결 끊김";
                _logManager.AddLog(message, LogSource.Server, LogLevel.Info);

                // Subscribers are invoked on whichever thread finished the check; this code does
                // not marshal to any particular thread.
                InternetAvailabilityChanged?.Invoke(_isInternetAvailable);
            }
            else
            {
                _isInternetAvailable = isAvailable;
            }

            return _isInternetAvailable;
        }
        finally
        {
            // Runs in finally so a throwing check does not leave the guard stuck at 1 and block
            // all later checks.
            Interlocked.Exchange(ref _isChecking, 0);
        }
    }

    private async Task SafeCheckNowAsync()
    {
        try
        {
            await CheckNowAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The async void handler relies on SafeCheckNowAsync so that no exception escapes the event.
    /// </summary>
    private async void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        await SafeCheckNowAsync();
    }

    private async void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        await SafeCheckNowAsync();
    }

    private async Task<bool> HasInternetAccessAsync()
    {
        try
        {
            // 물리 네트워크 자체가 down이면 HTTP 테스트도 생략
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            return await _checker.IsInternetAvailableAsync();
        }
        catch
        {
            // Any exception from the OS query or the checker counts as offline.
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Stop runs first, since it returns early once disposed; later Start and CheckNowAsync
        // calls throw.
        Stop();
        _disposed = true;
    }
}
