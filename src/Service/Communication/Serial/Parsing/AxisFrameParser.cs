/*
 * Splits a byte stream into frames that start with FF, take their length from the second byte and
 * must end in FE, passing each good frame to the callback. Bytes before a start byte are dropped.
 * When a frame is incomplete the method returns and leaves its bytes in the buffer for the next
 * call.
 */
using System;
using System.Collections.Generic;

namespace Spine.Service.Communication.Serial.Parsing;

/// <summary>
/// AXIS 协议帧解析器：识别 FF44（52 字节）与 FF45（43 字节），校验末尾 FE，产出
/// <see cref="FrameKind.AxisFF44"/> / <see cref="FrameKind.AxisFF45"/>。
/// 未知类型时丢弃一个字节继续尝试，尾字节不符时丢弃整帧长度，避免缓冲区死锁。
/// </summary>
public sealed class AxisFrameParser : IFrameParser
{
    private const byte StartByte = 0xFF;
    private const byte EndByte = 0xFE;
    private const byte TypeFF44 = 0x44;
    private const byte TypeFF45 = 0x45;
    private const int FF44Total = 52;
    private const int FF45Total = 43;
    private const int FF44PayloadLen = 48;
    private const int FF45PayloadLen = 40;

    public void ExtractFrames(List<byte> buffer, Action<ParsedMessage> emit)
    {
        while (true)
        {
            int start = buffer.IndexOf(StartByte);
            if (start < 0)
            {
                // With no FF anywhere, no buffered byte can begin a frame, so everything is
                // discarded.
                buffer.Clear();
                return;
            }

            if (start > 0)
                buffer.RemoveRange(0, start);

            if (buffer.Count < 2)
                return;

            byte type = buffer[1];
            int total;
            FrameKind kind;
            if (type == TypeFF44)
            {
                total = FF44Total;
                kind = FrameKind.AxisFF44;
            }
            else if (type == TypeFF45)
            {
                total = FF45Total;
                kind = FrameKind.AxisFF45;
            }
            else
            {
                buffer.RemoveRange(0, 1); // 未知类型，丢弃当前头继续尝试
                continue;
            }

            // Not enough bytes for the whole frame yet, so it stays buffered.
            if (buffer.Count < total)
                return;

            ParsedMessage? emitted = null;
            // FF44 layout: FF 44, payload at 2..49, battery at 50, FE at 51, 52 bytes in all. FF45
            // layout: payload at 2..41, FE at 42, 43 bytes, with no battery byte.
            if (buffer[total - 1] == EndByte)
            {
                var frame = buffer.GetRange(0, total);
                if (kind == FrameKind.AxisFF44)
                {
                    emitted = new ParsedMessage
                    {
                        FrameKind = FrameKind.AxisFF44,
                        Data = buffer.GetRange(2, FF44PayloadLen),
                        RawFrame = frame,
                        Battery = buffer[50]
                    };
                }
                else
                {
                    emitted = new ParsedMessage
                    {
                        FrameKind = FrameKind.AxisFF45,
                        Data = buffer.GetRange(2, FF45PayloadLen),
                        RawFrame = frame,
                        Battery = 0
                    };
                }
            }

            // The full frame length is removed even when the tail is not FE, so a bad frame is
            // skipped in one step. Emitting after removal means the callback sees the buffer
            // already advanced.
            buffer.RemoveRange(0, total);
            if (emitted != null)
                emit(emitted);
        }
    }
}
