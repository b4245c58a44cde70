using Spine.Service.Communication.Serial;

namespace Spine.Service.Communication.Osc;

/// <summary>
/// OSC 메시지 전송 인터페이스
/// 시리얼 메시지를 OSC로 변환하는 역할
/// </summary>
public interface IOscMessageSender
{
    /// <summary>
    /// OSC 매니저 등록
    /// </summary>
    /// <param name="oscManager">OSC 매니저</param>
    void Register(OscManager oscManager);

    /// <summary>
    /// OSC 메시지 전송
    /// </summary>
    /// <param name="messageType">메시지 타입</param>
    /// <param name="args">추가 인자</param>
    /// <returns>전송 성공 여부</returns>
    bool SendMessage(ushort messageType, object[] args);
}
