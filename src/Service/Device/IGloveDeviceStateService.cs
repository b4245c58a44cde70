using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;

namespace Spine.Service.Device;

/// <summary>
/// 글러브 디바이스 상태 관리 인터페이스
/// 연결/해제, 진동 모드 토글 등 디바이스 상태 변경 기능 제공
/// </summary>
public interface IGloveDeviceStateService
{
    /// <summary>
    /// 디바이스 연결
    /// </summary>
    /// <param name="device">연결할 디바이스</param>
    void Connect(GloveDevice device);

    /// <summary>
    /// 디바이스 연결 해제
    /// </summary>
    /// <param name="device">연결 해제할 디바이스</param>
    void Disconnect(GloveDevice device);

    /// <summary>
    /// 연결 상태 토글 (연결됨 <-> 연결 안됨)
    /// </summary>
    /// <param name="device">토글할 디바이스</param>
    void ToggleConnection(GloveDevice device);

    /// <summary>
    /// 진동 시작
    /// </summary>
    /// <param name="device">대상 디바이스</param>
    void StartVibration(GloveDevice device);

    /// <summary>
    /// 진동 중지
    /// </summary>
    /// <param name="device">대상 디바이스</param>
    void StopVibration(GloveDevice device);

    /// <summary>
    /// 디바이스 연결 상태 확인
    /// </summary>
    /// <param name="device">확인할 디바이스</param>
    /// <returns>연결 여부</returns>
    bool IsConnected(GloveDevice device);

    /// <summary>
    /// While true (licence invalid), Connect does nothing.
    /// </summary>
    bool IsConnectBlocked { get; set; }
}
