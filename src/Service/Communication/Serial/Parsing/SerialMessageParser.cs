using System.Collections.Concurrent;
using Spine.Common.Enums;
using Spine.Store;

namespace Spine.Service.Communication.Serial.Parsing;

/// <summary>
/// Keeps one byte buffer per port and cuts frames from it with the parser for the port's device
/// kind: Atlas kinds use the FF..FE parser, Axis kinds the length-framed FF44/FF45 parser.
/// </summary>
public class SerialMessageParser(GloveDeviceStore gloveDeviceStore) : ISerialMessageParser
{
    private readonly ConcurrentDictionary<string, List<byte>> _buffers = new();
    private readonly AtlasFrameParser _atlasFrameParser = new();
    private readonly AxisFrameParser _axisFrameParser = new();

    public event Action<ParsedMessage>? MessageParsed;

    public void AppendData(string portName, List<byte> incomingData)
    {
        IFrameParser? parser = gloveDeviceStore.GetDeviceByPortName(portName)?.Kind switch
        {
            DeviceKind.AtlasGlove or DeviceKind.AtlasReceiver => _atlasFrameParser,
            DeviceKind.AxisGlove or DeviceKind.AxisReceiver => _axisFrameParser,
            _ => null,
        };
        // Bytes from a port with no known device kind cannot be framed and are dropped.
        if (parser == null) return;

        var buffer = _buffers.GetOrAdd(portName, _ => new List<byte>());
        lock (buffer)
        {
            buffer.AddRange(incomingData);
            parser.ExtractFrames(buffer, message =>
            {
                message.PortName = portName;
                MessageParsed?.Invoke(message);
            });
        }
    }

    public void Clear(string portName)
    {
        _buffers.TryRemove(portName, out _);
    }
}
