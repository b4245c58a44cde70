namespace Spine.Service.Communication.Serial;

/// <summary>
/// 시리얼 포트 목록 조회 인터페이스
/// </summary>
public interface ISerialPortEnumerator
{
    /// <summary>
    /// 미디어아트 HID 스캔 결과를 디바이스 포트로 변환하여 반환합니다.
    /// </summary>
    /// <returns>감지된 디바이스 포트 목록</returns>
    IReadOnlyList<DetectedDevicePort> GetDevicePorts();
}
