/*
 * Fetches the signed-in user's license list and active seat, both with the caller's access token
 * and allowAutoRefresh on. It wraps results the same way as the other ApiServiceBase services, and
 * only ApiException becomes a failed result.
 */
using System.Net;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http;

public class LicenseService : ApiServiceBase, ILicenseService
{
    public LicenseService(HttpClient client, IUserService userService, ILocalizationService localizationService)
        : base(client, userService, localizationService)
    {
    }

    /// <summary>
    /// LicenseMonitorService calls this once the profile status is LICENSE_ASSIGNED, and it treats
    /// a null licenses list as a request failure.
    /// </summary>
    public async Task<ApiResult<UserLicenseListResponse>> GetMyLicensesAsync(string accessToken)
    {
        using var httpRequest = CreateRequest(HttpMethod.Get, "api/user/licenses", accessToken, content: null);

        try
        {
            var result = await SendAsync<UserLicenseListResponse>(httpRequest, allowAutoRefresh: true);
            return ApiResult<UserLicenseListResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<UserLicenseListResponse>(ex);
        }
    }

    public async Task<ApiResult<ActiveSeatResponse>> GetActiveSeatAsync(string accessToken)
    {
        using var httpRequest = CreateRequest(HttpMethod.Get, "api/user/active-seat", accessToken, content: null);

        try
        {
            var result = await SendAsync<ActiveSeatResponse>(httpRequest, allowAutoRefresh: true);
            return ApiResult<ActiveSeatResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<ActiveSeatResponse>(ex);
        }
    }
}
