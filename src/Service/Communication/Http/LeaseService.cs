/*
 * Wraps the two lease endpoints in ApiResult the same way AuthService does. The public key is
 * fetched with no token and allowAutoRefresh off. Issuing a lease posts the caller's hwid as JSON
 * with the access token and allowAutoRefresh on. Only ApiException becomes a failed result, and
 * other exceptions propagate to the caller.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http;

public class LeaseService : ApiServiceBase, ILeaseService
{
    public LeaseService(HttpClient client, IUserService userService, ILocalizationService localizationService)
        : base(client, userService, localizationService)
    {
    }

    public async Task<ApiResult<LeasePublicKeyResponse>> GetLeasePublicKeyAsync()
    {
        using var httpRequest = CreateRequest(HttpMethod.Get, "api/auth/lease/public-key", accessToken: null, content: null);

        try
        {
            var result = await SendAsync<LeasePublicKeyResponse>(httpRequest, allowAutoRefresh: false);
            // Tagged HttpStatusCode.OK whatever status the server actually sent.
            return ApiResult<LeasePublicKeyResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<LeasePublicKeyResponse>(ex);
        }
    }

    public async Task<ApiResult<IssueLeaseResponse>> IssueLeaseAsync(string accessToken, string hwid)
    {
        var request = new IssueLeaseRequest
        {
            hwid = hwid
        };

        var json = JsonSerializer.Serialize(request, ApiJson.Default);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // The lease is requested under api/user, while the public key comes from api/auth.
        using var httpRequest = CreateRequest(HttpMethod.Post, "api/user/lease", accessToken, content);

        try
        {
            var result = await SendAsync<IssueLeaseResponse>(httpRequest, allowAutoRefresh: true);
            return ApiResult<IssueLeaseResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<IssueLeaseResponse>(ex);
        }
    }
}
