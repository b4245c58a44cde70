/*
 * Exposes the last known internet state and check time, a change event, start and stop calls, and
 * an on-demand check.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface IConnectivityService : IDisposable
{
	bool IsInternetAvailable { get; }
	DateTime LastCheckedAtUtc { get; }

	event Action<bool> InternetAvailabilityChanged;

	void Start();
	void Stop();

	Task<bool> CheckNowAsync();
}
