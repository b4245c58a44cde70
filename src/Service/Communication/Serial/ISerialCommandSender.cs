using Spine.Common.Enums;

namespace Spine.Service.Communication.Serial;

/// <summary>
/// 시리얼 커맨드 전송 인터페이스
/// </summary>
public interface ISerialCommandSender
{
    /// <summary>
    /// 시리얼 포트 매니저 등록
    /// </summary>
    /// <param name="serialPortManager">시리얼 포트 매니저</param>
    void Register(ISerialPortManager serialPortManager);

    /// <summary>
    /// 진동 커맨드 전송
    /// </summary>
    /// <param name="portName">포트 이름</param>
    /// <param name="packets">패킷 데이터</param>
    void SendCommand(string portName, List<byte> packets);

    /// <summary>
    /// 미리 정의된 커맨드 타입으로 커맨드 전송
    /// </summary>
    /// <param name="portName">포트 이름</param>
    /// <param name="commandType">커맨드 타입</param>
    void SendCommand(string portName, GloveDeviceCommandType commandType);
}
