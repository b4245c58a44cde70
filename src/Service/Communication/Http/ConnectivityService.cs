/*
 * Tracks whether the internet is reachable by probing through an IConnectivityChecker. It probes
 * every five seconds and again whenever the OS reports a change in network availability or
 * address. Start wires both triggers and Stop removes them. Every trigger goes through
 * CheckNowAsync, which caches the answer and the check time and raises InternetAvailabilityChanged
 * only when the answer flips. An interlocked flag lets one probe run at a time.
 */
using System.Net.NetworkInformation;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;

namespace Spine.Service.Communication.Http;

public class ConnectivityService : IConnectivityService, IDisposable
{
    private readonly IConnectivityChecker _checker;
    private readonly ILogManager _logManager;
    private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(5);

    private Timer? _timer;
    private bool _isStarted;
    private int _isChecking;
    /// <summary>
    /// Starts false, so the first successful probe raises InternetAvailabilityChanged(true), while
    /// a failing first probe raises nothing.
    /// </summary>
    private bool _isInternetAvailable;
    private DateTime _lastCheckedAtUtc;
    private bool _disposed;

    public event Action<bool>? InternetAvailabilityChanged;

    public bool IsInternetAvailable => _isInternetAvailable;
    public DateTime LastCheckedAtUtc => _lastCheckedAtUtc;

    public ConnectivityService(IConnectivityChecker checker, ILogManager logManager)
    {
        _checker = checker;
        _logManager = logManager;
    }

    public void Start()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ConnectivityService));
        }

        if (_isStarted)
        {
            return;
        }

        _isStarted = true;

        // NetworkChange events are static, so they keep this instance reachable until Stop
        // unsubscribes.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        // The timer callback is an async void lambda, and SafeCheckNowAsync swallows every
        // exception so none escapes onto the thread pool. A due time of zero runs the first check
        // immediately.
        _timer = new Timer(async _ => await SafeCheckNowAsync(), null, TimeSpan.Zero, _checkInterval);
    }

    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        if (!_isStarted)
        {
            return;
        }

        _isStarted = false;

        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

        if (_timer != null)
        {
            // Disposing the timer does not wait for a callback that is already running, so a probe
            // in progress can still finish and raise the event after Stop returns.
            _timer.Dispose();
            _timer = null;
        }
    }

    public async Task<bool> CheckNowAsync()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ConnectivityService));
        }

        // If another check is in flight, for example a timer tick and an address change at once,
        // this caller gets the cached value without probing.
        if (Interlocked.Exchange(ref _isChecking, 1) == 1)
        {
            return _isInternetAvailable;
        }

        try
        {
            var available = await HasInternetAccessAsync();
            _lastCheckedAtUtc = DateTime.UtcNow;

            if (_isInternetAvailable != available)
            {
                _isInternetAvailable = available;

                var message = _isInternetAvailable
                    ? "Internet connected"
                    : "Internet disconnected";

                _logManager.AddLog(message, LogSource.Server, LogLevel.Info);
                // The event fires while the guard is still held, so a handler that calls
                // CheckNowAsync gets the cached value back instead of a new probe.
                InternetAvailabilityChanged?.Invoke(_isInternetAvailable);
            }
            else
            {
                _isInternetAvailable = available;
            }

            return _isInternetAvailable;
        }
        finally
        {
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
            // When no adapter is up, this returns false without any HTTP probe, and an exception
            // from either step also counts as offline.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            return await _checker.IsInternetAvailableAsync();
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stop runs first, since it returns early once disposed; later Start or CheckNowAsync
        // calls throw.
        Stop();
        _disposed = true;
    }
}
