using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Communication.Serial;

namespace Spine.Service.Device;

/// <summary>
/// 글러브 디바이스 액션 실행 인터페이스
/// 가동, 진동 컨트롤 등 실제 디바이스에 명령을 전송하는 기능 제공
/// </summary>
public interface IGloveDeviceActionService
{
    /// <summary>
    /// 디바이스에 가동 명령 전송
    /// </summary>
    /// <param name="device">대상 디바이스</param>
    /// <param name="count">가동 횟수 (기본값: 3)</param>
    Task PingDeviceAsync(GloveDevice device, int count = 3);
    /// <summary>
    /// Overload that lets the caller cancel a ping sequence; the other overload has no token and
    /// pings 3 times by default.
    /// </summary>
    Task PingDeviceAsync(GloveDevice device, int count, CancellationToken ct);

    /// <summary>
    /// 디바이스에 진동 명령 전송
    /// </summary>
    /// <param name="device">대상 디바이스</param>
    /// <param name="commandType">진동 명령 타입</param>
    Task VibrateAsync(GloveDevice device, GloveDeviceCommandType commandType);

    /// <summary>
    /// 디바이스 모든 손가락 진동 끄기
    /// </summary>
    /// <param name="device">대상 디바이스</param>
    void TurnOffAllFingerVibration(GloveDevice device);

    /// <summary>
    /// 타겟 MCU만 리셋하는 MUX_RESTART 전송
    /// </summary>
    /// <param name="device">대상 디바이스</param>
    void SendMuxRestart(GloveDevice device);

    /// <summary>
    /// 전체 시스템을 리셋하는 RESTART 전송
    /// </summary>
    /// <param name="device">대상 디바이스</param>
    void SendRestart(GloveDevice device);
}
