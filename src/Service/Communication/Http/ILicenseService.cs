using Spine.Service.Communication.Http;

namespace Spine.Service.Communication.Http;

/// <summary>
/// 라이선스 서비스 인터페이스.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// 내 라이선스 목록 조회
    /// </summary>
    /// <param name="accessToken">액세스 토큰</param>
    /// <returns>라이선스 목록</returns>
    Task<ApiResult<UserLicenseListResponse>> GetMyLicensesAsync(string accessToken);

    /// <summary>
    /// Seat 활성화 (로그인 성공 후 호출)
    /// </summary>
    /// <param name="accessToken">액세스 토큰</param>
    /// <returns>활성 Seat 정보</returns>
    Task<ApiResult<ActiveSeatResponse>> GetActiveSeatAsync(string accessToken);
}
