/*
 * Tracks connectivity through Start and Stop, a cached flag, a UTC check time, a change event and
 * on-demand checks.
 */
using System;
using System.Threading.Tasks;

namespace Spine.Service.Communication.Http;

public interface IConnectivityService : IDisposable
{
    bool IsInternetAvailable { get; }
    DateTime LastCheckedAtUtc { get; }
    event Action<bool>? InternetAvailabilityChanged;
    void Start();
    void Stop();
    Task<bool> CheckNowAsync();
}
