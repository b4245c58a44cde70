using System.Collections.Concurrent;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;

namespace Spine.Service.Device;

/// <summary>
/// Counts bad frames per port (one report per frame, about 100 a second for an Axis glove) and
/// escalates once per episode: an error event, then a MUX restart, then a full restart. A clean
/// stream resets the count.
/// </summary>
public class DeviceHealthMonitor(ILogManager logManager) : IDeviceHealthMonitor
{
    private const int ErrorFoundCount = 25;
    private const int MuxRestartCount = 100;
    private const int RestartCount = 200;

    private readonly ConcurrentDictionary<string, int> _errorCounts = new();

    public event Action<string>? RestartRequested;
    public event Action<string>? MuxRestartRequested;
    public event Action<string, int>? GloveDeviceErrorFound;

    public void ReportError(string portName)
    {
        var count = _errorCounts.AddOrUpdate(portName, 1, (_, c) => c + 1);
        switch (count)
        {
            case ErrorFoundCount:
                logManager.AddLog($"[{portName}] {count} bad frames in a row", LogSource.SerialPort, LogLevel.Error);
                GloveDeviceErrorFound?.Invoke(portName, count);
                break;
            case MuxRestartCount:
                logManager.AddLog($"[{portName}] MUX restart requested", LogSource.SerialPort, LogLevel.Warning);
                MuxRestartRequested?.Invoke(portName);
                break;
            case RestartCount:
                logManager.AddLog($"[{portName}] Restart requested", LogSource.SerialPort, LogLevel.Warning);
                RestartRequested?.Invoke(portName);
                break;
        }
    }

    public void Reset(string portName) => _errorCounts.TryRemove(portName, out _);

    public void Clear(string portName) => _errorCounts.TryRemove(portName, out _);
}
