/*
 * A monitor that can be started and stopped and raises LicenseInvalidated with a string and
 * LicenseRestored with no arguments.
 */
using System;

namespace Spine.Service.Communication.Http;

public interface ILicenseMonitorService
{
    event Action<string>? LicenseInvalidated;
    event Action? LicenseRestored;
    bool IsRunning { get; }
    void Start();
    void Stop();
}
