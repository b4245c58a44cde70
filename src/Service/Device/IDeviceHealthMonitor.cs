/*
 * Contract for collecting error reports per port and raising events that request a restart or a
 * MUX restart, or that report a glove error with an integer value.
 */
namespace Spine.Service.Device;

public interface IDeviceHealthMonitor
{
    void ReportError(string portName);
    void Reset(string portName);
    void Clear(string portName);
    event Action<string>? RestartRequested;
    event Action<string>? MuxRestartRequested;
    event Action<string, int>? GloveDeviceErrorFound;
}
