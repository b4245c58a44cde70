using System;
using System.Collections.Generic;
using System.Linq;

namespace Spine.Service.Communication.Serial.Parsing;

/// <summary>
/// FF FE 协议帧解析器：
/// 帧格式：<c>FF</c> 命令(1) + payload(48) + 电池(1) + <c>FE</c>，共 52 字节。
/// 解析成功产出 <see cref="FrameKind.Atlas"/>。
/// </summary>
public sealed class AtlasFrameParser : IFrameParser
{
    private const byte StartByte = 0xFF;
    private const byte EndByte = 0xFE;
    private const int FrameLength = 52;

    public void ExtractFrames(List<byte> buffer, Action<ParsedMessage> emit)
    {
        while (true)
        {
            // A full frame ends at its fixed FE, so an FE inside the payload does not cut it;
            // otherwise the frame runs from the first FF to the next FE after it. Bytes before the
            // FF are dropped with the frame, and until a full frame's length is buffered it waits.
            int startIndex = buffer.IndexOf(StartByte);
            if (startIndex == -1 || buffer.Count - startIndex < FrameLength)
                break;
            int endIndex = buffer[startIndex + FrameLength - 1] == EndByte
                ? startIndex + FrameLength - 1
                : buffer.IndexOf(EndByte, startIndex + 1);

            if (endIndex == -1)
                break;

            var frame = buffer.GetRange(startIndex, endIndex - startIndex + 1);

            // Takes the frame's bytes between FF and the battery, at most 49: command plus a
            // 48-byte payload; shorter frames yield whatever bytes they have.
            byte[] data = [.. frame.Skip(1).Take(Math.Min(49, frame.Count - 3))];
            // Battery is the byte just before FE.
            byte battery = buffer[endIndex - 1];
            buffer.RemoveRange(0, endIndex + 1);

            // A frame with no command byte before its battery (FF FE, or FF battery FE) is
            // discarded without output.
            if (data.Length == 0)
                continue;

            byte command = data[0];
            var dataBytes = data.Skip(1).ToList();
            emit(new ParsedMessage
            {
                FrameKind = FrameKind.Atlas,
                Command = command,
                Data = dataBytes,
                RawFrame = frame,
                Battery = battery
            });
        }
    }
}
