/*
 * Fetches the signed-in user's profile through the shared API base class and wraps the outcome in
 * an ApiResult.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http
{
    public class ProfileService : ApiServiceBase, IProfileService
    {
        public ProfileService(HttpClient client, IUserService userService, ILocalizationService localizationService)
            : base(client, userService, localizationService) { }

        public async Task<ApiResult<UserProfileResponseWrapper>> GetProfileAsync(string accessToken)
        {
            // A GET with the given token and no body; the using disposes it after the send
            // finishes or fails.
            using var request = CreateRequest(HttpMethod.Get, "api/user/profile", accessToken, null);
            try
            {
                var data = await SendAsync<UserProfileResponseWrapper>(request, allowAutoRefresh: true);
                // On success the status is reported as 200 whatever the actual response code was.
                return ApiResult<UserProfileResponseWrapper>.Success(System.Net.HttpStatusCode.OK, data);
            }
            catch (ApiException ex)
            {
                // Only ApiException becomes a failed result; any other exception reaches the
                // caller.
                return FailFromException<UserProfileResponseWrapper>(ex);
            }
        }
    }
}
