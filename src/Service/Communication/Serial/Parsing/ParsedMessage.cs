namespace Spine.Service.Communication.Serial.Parsing;

/// <summary>
/// One frame cut from a port's byte stream. The frame parsers fill everything but PortName,
/// which the message parser sets before raising MessageParsed.
/// </summary>
public class ParsedMessage
{
    public string PortName { get; set; } = "";
    public FrameKind FrameKind { get; set; }
    public byte Command { get; set; }
    public List<byte>? Data { get; set; }
    public List<byte> RawFrame { get; set; } = [];
    public byte Battery { get; set; }
}
