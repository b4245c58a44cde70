/*
 * Contract for turning each port's incoming bytes into parsed messages raised through an event,
 * and the frame kinds those messages carry.
 */
namespace Spine.Service.Communication.Serial.Parsing;

public interface ISerialMessageParser
{
    event Action<ParsedMessage> MessageParsed;

    void AppendData(string portName, List<byte> incomingData);
    void Clear(string portName);
}

public enum FrameKind
{
    Atlas,
    AxisFF44,
    AxisFF45,
}
