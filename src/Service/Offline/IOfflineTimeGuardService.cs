namespace Spine.Service.Offline;

/// <summary>
/// 오프라인 모드 시간 조작 감지 서비스.
/// </summary>
public interface IOfflineTimeGuardService
{
    /// <summary>
    /// 시간 조작 감지시 호출됩니다. UI에서 로그아웃 처리가 필요합니다.
    /// </summary>
    event Action? TimeManipulationDetected;

    /// <summary>
    /// 감시를 시작합니다. 오프라인 모드 진입시 호출합니다.
    /// </summary>
    void Start();

    /// <summary>
    /// 감시를 중지합니다. 로그아웃 또는 온라인 전환시 호출합니다.
    /// </summary>
    void Stop();
}
