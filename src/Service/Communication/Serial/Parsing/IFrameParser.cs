namespace Spine.Service.Communication.Serial.Parsing;

/// <summary>
/// 하나의 프레임 종류를 buffer에서 윈도우 스캔으로 찾아 emit합니다.
/// (핸드 유형 판별·소비 버퍼 선언을 규약으로 강제 — 스캐너 회귀 방지.)
/// </summary>
public interface IFrameParser
{
    /// <summary>
    /// Frames found in buffer are passed to emit; the buffer is a List so consumed bytes can be
    /// removed in place.
    /// </summary>
    void ExtractFrames(List<byte> buffer, Action<ParsedMessage> emit);
}
