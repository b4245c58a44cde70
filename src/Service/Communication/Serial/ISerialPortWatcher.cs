using Spine.MVVM.Model.Glove;

namespace Spine.Service.Communication.Serial;

/// <summary>
/// 시리얼 포트 감시 인터페이스
/// 시리얼 포트의 연결/해제를 감지하고 디바이스 목록 반환
/// </summary>
public interface ISerialPortWatcher : IDisposable
{
    /// <summary>
    /// 현재 연결된 디바이스 목록 조회
    /// </summary>
    /// <returns>연결된 글러브 디바이스 목록</returns>
    List<GloveDevice> GetConnectedDevices();

    /// <summary>
    /// 즉시 포트 스캔 시작 (앱 시작 시 호출)
    /// 시리얼 포트가 열리면 첫 스캔도 자연스럽게 재시작됨
    /// </summary>
    void TriggerImmediateScan();

    /// <summary>
    /// 감시 일시정지 (포트 충돌 방지)
    /// </summary>
    void PauseWatching();

    /// <summary>
    /// 감시 재개
    /// </summary>
    void ResumeWatching();
}
