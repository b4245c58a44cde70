using Spine.Service.Communication.Http;

namespace Spine.Service.Communication.Http;

/// <summary>
/// Profile API 서비스 인터페이스.
/// </summary>
public interface IProfileService
{
    /// <summary>
    /// 현재 로그인 사용자의 프로필 조회
    /// </summary>
    /// <param name="accessToken">액세스 토큰</param>
    /// <returns>프로필 응답</returns>
    Task<ApiResult<UserProfileResponseWrapper>> GetProfileAsync(string accessToken);
}
