using Avalonia.Threading;
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Store;

namespace Spine.Service.Communication.Serial;

/// <summary>
/// Polls the port enumerator once a second. When the set of ports (or a port's kind) changes,
/// ports that vanished are closed and their state machines disconnected, and the store gets a new
/// device list on the UI thread (it keeps the instances of ports that stayed).
/// </summary>
public sealed class SerialPortWatcher(
    ISerialPortEnumerator serialPortEnumerator,
    ISerialPortManager serialPortManager,
    IGloveDeviceActionService gloveDeviceActionService,
    ILogManager logManager,
    GloveDeviceStore gloveDeviceStore) : ISerialPortWatcher
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly object _scanLock = new();
    private Timer? _timer;
    private List<DetectedDevicePort>? _lastPorts;

    public List<GloveDevice> GetConnectedDevices() => CreateDevices(serialPortEnumerator.GetDevicePorts());

    private List<GloveDevice> CreateDevices(IEnumerable<DetectedDevicePort> ports) =>
        ports.Select(p => new GloveDevice(p.PortName, p.Kind, logManager, serialPortManager, gloveDeviceActionService))
             .ToList();

    /// <summary>
    /// Scans now and hands the store the list even if it is unchanged, so a new listener sees it.
    /// </summary>
    public void TriggerImmediateScan()
    {
        _lastPorts = null;
        _timer ??= new Timer(_ => Scan());
        _timer.Change(TimeSpan.Zero, PollInterval);
    }

    public void PauseWatching() => _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

    public void ResumeWatching() => _timer?.Change(TimeSpan.Zero, PollInterval);

    private void Scan()
    {
        // A slow scan must not overlap the next tick.
        if (!Monitor.TryEnter(_scanLock)) return;
        try
        {
            var ports = serialPortEnumerator.GetDevicePorts().ToList();
            if (_lastPorts != null && _lastPorts.SequenceEqual(ports)) return;
            _lastPorts = ports;

            logManager.AddLog($"Ports: {string.Join(", ", ports.Select(p => $"{p.PortName}={p.Kind}"))}", LogSource.SerialPort, LogLevel.Info);
            Dispatcher.UIThread.Post(() => UpdateStore(ports));
        }
        catch (Exception ex)
        {
            logManager.AddLog($"Port scan failed: {ex.Message}", LogSource.SerialPort, LogLevel.Error);
        }
        finally
        {
            Monitor.Exit(_scanLock);
        }
    }

    private void UpdateStore(List<DetectedDevicePort> ports)
    {
        foreach (var gone in gloveDeviceStore.RecognizedDevices
                     .Where(d => !ports.Contains(new DetectedDevicePort(d.PortName, d.Kind))).ToList())
        {
            if (serialPortManager.IsOpen(gone.PortName))
                serialPortManager.Disconnect(gone.PortName);
            gone.Fsm.Fire(GloveDeviceFsm.Trigger.Disconnect);
            gone.Dispose();
        }

        // The store keeps its own instance for a port whose kind is unchanged.
        gloveDeviceStore.UpdateDevices(CreateDevices(ports));
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
