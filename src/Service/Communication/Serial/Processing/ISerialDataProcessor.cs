using Spine.Service.Communication.Serial.Parsing;

namespace Spine.Service.Communication.Serial.Processing;

/// <summary>
/// 시리얼 데이터 처리 인터페이스
/// </summary>
public interface ISerialDataProcessor : IDisposable
{
    /// <summary>
    /// 시리얼 파서의 메시지 파싱 이벤트 핸들러
    /// </summary>
    /// <param name="message">파싱된 메시지</param>
    void ProcessParsedMessage(ParsedMessage message);

    /// <summary>
    /// 포트의 상태 정리 (자세 기준점, 송신 누설 억제 등)
    /// </summary>
    /// <param name="portName">포트 이름</param>
    void ClearStateForPort(string portName);

    /// <summary>
    /// 모든 포트의 상태 정리
    /// </summary>
    void ClearAllState();
}
