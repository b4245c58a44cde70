/*
 * Declares the auth API calls, and each one returns its response wrapped in an ApiResult.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface IAuthService
{
	Task<ApiResult<LoginResponse>> LoginAsync(string email, string password);
	/// <summary>
	/// Refresh takes the refresh token, while logout, the SSO ticket and heartbeat take the access
	/// token.
	/// </summary>
	Task<ApiResult<RefreshResponse>> RefreshAsync(string refreshToken);
	Task<ApiResult<BaseResponse>> LogoutAsync(string accessToken);
	Task<ApiResult<SSOTicketResponse>> IssueSsoTicketAsync(string accessToken);
	Task<ApiResult<HeartbeatResponse>> HeartbeatAsync(string accessToken);
}
