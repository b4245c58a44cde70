/*
 * Watches for the system clock being set back while the app runs by comparing wall-clock time with
 * a monotonic Stopwatch measured from Start. A timer fires once a minute. While a user is logged
 * in, it raises TimeManipulationDetected and stops if the clock lags. Otherwise it refreshes the
 * protected time state for the stored lease.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Spine.Service.User;

namespace Spine.Service.Offline
{
    public class OfflineTimeGuardService : IOfflineTimeGuardService, IDisposable
    {
        private static readonly TimeSpan RuntimeTolerance = TimeSpan.FromMinutes(5);

        private readonly IUserService _userService;
        private readonly IOfflineLeaseStoreService _offlineLeaseStoreService;
        private readonly IProtectedTimeStateService _protectedTimeStateService;

        private Timer? _timer;
        private long _startTimestamp;
        private DateTime _startUtc;
        private bool _isRunning;

        public event Action? TimeManipulationDetected;

        public OfflineTimeGuardService(
            IUserService userService,
            IOfflineLeaseStoreService offlineLeaseStoreService,
            IProtectedTimeStateService protectedTimeStateService)
        {
            _userService = userService;
            _offlineLeaseStoreService = offlineLeaseStoreService;
            _protectedTimeStateService = protectedTimeStateService;
        }

        public void Start()
        {
            // Stopping first ensures that repeated Start calls leave only one timer and one
            // baseline.
            Stop();

            _startTimestamp = Stopwatch.GetTimestamp();
            _startUtc = DateTime.UtcNow;
            _isRunning = true;

            _timer = new Timer(async _ =>
            {
                // A callback already queued when Stop disposed the timer still runs, and this flag
                // makes it exit.
                if (!_isRunning)
                {
                    return;
                }

                try
                {
                    if (!_userService.IsLoggedIn)
                    {
                        return;
                    }

                    var elapsed = Stopwatch.GetElapsedTime(_startTimestamp);
                    var expectedUtc = _startUtc + elapsed;
                    var observedUtc = DateTime.UtcNow;

                    // Example: the guard starts at 10:00 UTC and 30 minutes pass, so the expected
                    // time is 10:30. A clock reading of 10:20 plus 5 minutes gives 10:25, which is
                    // earlier than 10:30, so the check triggers. Forward jumps are not flagged.
                    if (observedUtc + RuntimeTolerance < expectedUtc)
                    {
                        // Raised on a thread-pool timer thread, not on the UI thread.
                        TimeManipulationDetected?.Invoke();
                        Stop();
                        return;
                    }

                    var storedLease = await _offlineLeaseStoreService.LoadAsync();
                    if (storedLease != null)
                    {
                        await _protectedTimeStateService.TouchAsync(storedLease);
                    }
                }
                catch
                {
                }
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        public void Stop()
        {
            _isRunning = false;

            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
