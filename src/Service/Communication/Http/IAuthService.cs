/*
 * Auth calls that return responses wrapped in ApiResult. Login takes credentials, refresh takes
 * the refresh token, and logout, SSO tickets and heartbeat take the access token.
 */
using System.Threading.Tasks;

namespace Spine.Service.Communication.Http;

public interface IAuthService
{
    Task<ApiResult<LoginResponse>> LoginAsync(string email, string password);
    Task<ApiResult<RefreshResponse>> RefreshAsync(string refreshToken);
    Task<ApiResult<BaseResponse>> LogoutAsync(string accessToken);
    Task<ApiResult<SSOTicketResponse>> IssueSsoTicketAsync(string accessToken);
    Task<ApiResult<HeartbeatResponse>> HeartbeatAsync(string accessToken);
}
