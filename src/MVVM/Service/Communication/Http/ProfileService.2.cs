using System.Net;
using Spine.MVVM.Service.Localization;
using Spine.MVVM.Service.User;

namespace Spine.MVVM.Service.Communication.Http;

public class ProfileService(HttpClient client, IUserService userService, ILocalizationService localizationService) : ApiServiceBase(client, userService, localizationService), IProfileService
{
    public async Task<ApiResult<UserProfileResponseWrapper>> GetProfileAsync(string accessToken)
    {
        // The request is disposed when the method returns, so it cannot be reused or resent by the
        // caller.
        using var request = CreateRequest(HttpMethod.Get, "api/user/profile", accessToken);

        try
        {
                var response = await SendAsync<UserProfileResponseWrapper>(request);
                // The status is always reported as OK here, whatever success code the server
                // actually returned.
                return ApiResult<UserProfileResponseWrapper>.Success(HttpStatusCode.OK, response);
            }
            catch (ApiException ex)
            {
                // Only ApiException becomes a failure result; any other exception reaches the
                // caller.
                return FailFromException<UserProfileResponseWrapper>(ex);
            }
        }
    }
