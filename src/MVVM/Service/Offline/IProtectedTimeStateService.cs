using Spine.MVVM.Model.Offline;

namespace Spine.MVVM.Service.Offline;

/// <summary>
/// 사용자 홈 디렉터리에 암호화 + 무결성 태그 + 별도 MAC을 사용하는
/// 보호된 시간 상태 저장소 인터페이스.
/// </summary>
public interface IProtectedTimeStateService
{
    /// <summary>
    /// Call this once when a new lease is stored, before ValidateAndTouchAsync.
    /// </summary>
    Task InitializeForLeaseAsync(StoredLeaseFile storedLease);
    /// <summary>
    /// This validates the stored time state and then updates it.
    /// </summary>
    Task<ProtectedTimeValidationResult> ValidateAndTouchAsync(StoredLeaseFile storedLease);
    Task TouchAsync(StoredLeaseFile storedLease);
    Task DeleteAsync();
}
