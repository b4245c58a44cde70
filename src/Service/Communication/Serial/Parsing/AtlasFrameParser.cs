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

    public void ExtractFrames(List<byte> buffer, Action<ParsedMessage> emit)
    {
        while (true)
        {
            // The frame runs from the first FF to the next FE after it; bytes before the FF are
            // dropped with the frame, and an unfinished frame stays buffered.
            int startIndex = buffer.IndexOf(StartByte);
            int endIndex = startIndex >= 0 ? buffer.IndexOf(EndByte, startIndex + 1) : -1;

            if (startIndex == -1 || endIndex == -1)
                break;

            var frame = buffer.GetRange(startIndex, endIndex - startIndex + 1);

            // Takes at most 49 bytes after FF, so command plus a 48-byte payload; shorter frames
            // yield whatever bytes exist.
            byte[] data = [.. buffer.Skip(startIndex + 1).Take(49)];
            // Battery is the byte just before FE.
            byte battery = buffer[endIndex - 1];
            buffer.RemoveRange(0, endIndex + 1);

            // An FF directly followed by FE has nothing before the end byte and is discarded
            // without output.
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
