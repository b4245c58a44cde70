/*
 * Connect opens a port and starts a background loop that passes each chunk of bytes to the parser,
 * and Initialize subscribes the data processor to the parser's MessageParsed event. The read loop,
 * Close and Disconnect coordinate through the _ports map, whose entries pair each SerialPort with
 * the token source that stops its loop. The order inside Close matters: it cancels before closing,
 * so a loop can tell a deliberate close from a lost device. Initialize should run before the first
 * Connect, or parsed messages reach no processor.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using Spine.Common.Enums;
using Spine.Service.Communication.Serial.Parsing;
using Spine.Service.Communication.Serial.Processing;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Store;

namespace Spine.Service.Communication.Serial;

/// <summary>
/// Opens glove ports (115200 8N1; USB CDC ignores the rate) and reads each with its own loop,
/// since DataReceived is not raised on every platform. DTR/RTS are left alone. A read error or
/// end of stream closes the port and takes the glove's state machine to Offline.
/// </summary>
public class SerialPortManager(
    ISerialMessageParser serialMessageParser,
    ISerialDataProcessor serialDataProcessor,
    ISerialCommandSender serialCommandSender,
    IDeviceHealthMonitor deviceHealthMonitor,
    GloveDeviceStore gloveDeviceStore,
    ILogManager logManager) : ISerialPortManager
{
    private const int BaudRate = 115200;

    /// <summary>
    /// The read loop keeps its own instance, so it can check by reference whether a later Connect
    /// has replaced it in the map.
    /// </summary>
    private sealed record OpenPort(SerialPort Port, CancellationTokenSource Cts);

    /// <summary>
    /// At most one entry per port name, because Connect closes any existing entry first; both
    /// caller threads and thread-pool read loops touch it.
    /// </summary>
    private readonly ConcurrentDictionary<string, OpenPort> _ports = new();

    public void Initialize()
    {
        serialCommandSender.Register(this);
        // Removing before adding keeps exactly one subscription even if Initialize runs twice;
        // otherwise every parsed message would be processed once per call.
        serialMessageParser.MessageParsed -= serialDataProcessor.ProcessParsedMessage;
        serialMessageParser.MessageParsed += serialDataProcessor.ProcessParsedMessage;
    }

    public Task Connect(string portName)
    {
        // Reconnecting a name first cancels and disposes its previous port, so the old loop exits
        // through the cancellation path instead of reporting the port lost.
        Close(portName);
        var port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One);
        try
        {
            port.Open();
        }
        catch (Exception ex)
        {
            port.Dispose();
            logManager.AddLog($"[{portName}] Open failed: {ex.Message}", LogSource.SerialPort, LogLevel.Error);
            // A failed open still returns a completed task, so callers see no exception; only the
            // device's state machine, if the store has one for this name, learns of it.
            gloveDeviceStore.GetDeviceByPortName(portName)?.Fsm.Fire(GloveDeviceFsm.Trigger.Disconnect);
            return Task.CompletedTask;
        }

        var open = new OpenPort(port, new CancellationTokenSource());
        _ports[portName] = open;
        logManager.AddLog($"[{portName}] Port opened", LogSource.SerialPort, LogLevel.Info);
        // Fire-and-forget: the loop runs on the thread pool and Connect returns at once.
        _ = Task.Run(() => ReadLoopAsync(portName, open));
        return Task.CompletedTask;
    }

    private async Task ReadLoopAsync(string portName, OpenPort open)
    {
        // The buffer is reused for every read, so each chunk is copied into a new list before the
        // parser gets it.
        var buffer = new byte[4096];
        var ct = open.Cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // When Close cancels the token and closes the port, the pending read fails, but
                // because the token is already cancelled the exception skips the filter below.
                int n = await open.Port.BaseStream.ReadAsync(buffer, ct).ConfigureAwait(false);
                // Zero bytes means end of stream, which is handled like an unplugged device.
                if (n <= 0) break;
                serialMessageParser.AppendData(portName, new List<byte>(buffer.AsSpan(0, n).ToArray()));
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logManager.AddLog($"[{portName}] Read failed: {ex.Message}", LogSource.SerialPort, LogLevel.Error);
        }
        catch
        {
            // Closed on purpose.
        }

        // A cancelled token means Close already released this entry (via Disconnect, Shutdown or a
        // reconnect), so there is nothing left to do.
        if (ct.IsCancellationRequested) return;
        // The device went away (unplugged or the other end closed): release the port and the FSM.
        logManager.AddLog($"[{portName}] Port lost", LogSource.SerialPort, LogLevel.Warning);
        // The reference check stops a loop that ends late from closing a port opened by a newer
        // Connect for the same name.
        if (_ports.TryGetValue(portName, out var current) && ReferenceEquals(current, open))
            Disconnect(portName);
        gloveDeviceStore.GetDeviceByPortName(portName)?.Fsm.Fire(GloveDeviceFsm.Trigger.Disconnect);
    }

    public Task OnConnect(string portName)
    {
        logManager.AddLog($"[{portName}] Receiving data", LogSource.SerialPort, LogLevel.Info);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The per-port parser, processor and error-count state is cleared even when no port was open,
    /// so a later Connect starts fresh.
    /// </summary>
    public void Disconnect(string portName)
    {
        Close(portName);
        serialMessageParser.Clear(portName);
        serialDataProcessor.ClearStateForPort(portName);
        deviceHealthMonitor.Clear(portName);
    }

    public void DisconnectForFlash(string portName) => Disconnect(portName);

    private void Close(string portName)
    {
        // TryRemove makes Close a no-op for unknown or already closed names, and ensures only one
        // of two racing callers cleans up an entry.
        if (!_ports.TryRemove(portName, out var open)) return;
        open.Cts.Cancel();
        try { open.Port.Close(); }
        catch (Exception ex)
        {
            logManager.AddLog($"[{portName}] Close failed: {ex.Message}", LogSource.SerialPort, LogLevel.Warning);
        }
        // Dispose runs even if Close threw.
        open.Port.Dispose();
        logManager.AddLog($"[{portName}] Port closed", LogSource.SerialPort, LogLevel.Info);
    }

    public void Shutdown()
    {
        // The Keys collection of a ConcurrentDictionary is a snapshot, so Disconnect can remove
        // entries while this loop runs.
        foreach (var portName in _ports.Keys)
            Disconnect(portName);
    }

    public bool IsOpen(string portName) =>
        _ports.TryGetValue(portName, out var open) && open.Port.IsOpen;

    public void SendData(string portName, List<byte> packets)
    {
        // A write to a name with no open entry is dropped without a log entry.
        if (!_ports.TryGetValue(portName, out var open)) return;
        try
        {
            // A write error is logged, but the entry stays in the map.
            open.Port.Write([.. packets], 0, packets.Count);
        }
        catch (Exception ex)
        {
            logManager.AddLog($"[{portName}] Write failed: {ex.Message}", LogSource.SerialPort, LogLevel.Error);
        }
    }
}
