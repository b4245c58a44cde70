namespace Spine.MVVM.Service.Offline;

/// <summary>
/// 오프라인 rollback 감지 서비스.
/// monotonic 시간 기반으로 시스템 시계 조작을 감지합니다.
/// </summary>
public interface IOfflineTimeGuardService
{
	/// <summary>
	/// The event is raised when the system clock shows a rollback against monotonic time.
	/// </summary>
	event Action TimeManipulationDetected;
	void Start();
	void Stop();
}
