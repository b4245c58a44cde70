/*
 * Declares start and stop calls for license monitoring, with an invalidated event that carries a
 * string and a restored event.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface ILicenseMonitorService
{
    event Action<string> LicenseInvalidated;
    event Action LicenseRestored;

    bool IsRunning { get; }
    void Start();
    void Stop();
}
