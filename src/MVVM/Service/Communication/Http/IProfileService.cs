/*
 * Fetches the profile for an access token, wrapped in an ApiResult.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface IProfileService
{
	Task<ApiResult<UserProfileResponseWrapper>> GetProfileAsync(string accessToken);
}
