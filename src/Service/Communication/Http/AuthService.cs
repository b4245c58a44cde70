/*
 * Sends the five authentication calls to the API through the helpers inherited from
 * ApiServiceBase. Each method builds a request, awaits SendAsync for a typed body and wraps the
 * body in an ApiResult. Login and refresh serialize a small JSON body with ApiJson.Default and
 * send no access token. Logout, SSO ticket and heartbeat send the caller's token and no body. Only
 * ApiException is turned into a failed result, so any other exception reaches the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http;

public class AuthService : ApiServiceBase, IAuthService
{
    public AuthService(HttpClient client, IUserService userService, ILocalizationService localizationService)
        : base(client, userService, localizationService)
    {
    }

    public async Task<ApiResult<LoginResponse>> LoginAsync(string email, string password)
    {
        // client_type is fixed to APP for every login, and email and password go to the server
        // without any check here.
        var request = new LoginRequest
        {
            email = email,
            password = password,
            client_type = "APP"
        };

        var json = JsonSerializer.Serialize(request, ApiJson.Default);

        // The content and the request are declared with using, so both stay alive until the
        // awaited send below finishes and are disposed when the method returns.
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var httpRequest = CreateRequest(HttpMethod.Post, "api/auth/login", accessToken: null, content);

        try
        {
            // Login and refresh pass allowAutoRefresh: false and no token, while the token-bearing
            // calls further down pass true.
            var result = await SendAsync<LoginResponse>(httpRequest, allowAutoRefresh: false);
            // The success result is always tagged HttpStatusCode.OK, not the response's own status
            // code, and every method in this class follows the same pattern.
            return ApiResult<LoginResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<LoginResponse>(ex);
        }
    }

    public async Task<ApiResult<RefreshResponse>> RefreshAsync(string refreshToken)
    {
        var request = new RefreshRequest
        {
            refresh_token = refreshToken
        };

        var json = JsonSerializer.Serialize(request, ApiJson.Default);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var httpRequest = CreateRequest(HttpMethod.Post, "api/auth/refresh", accessToken: null, content);

        try
        {
            var result = await SendAsync<RefreshResponse>(httpRequest, allowAutoRefresh: false);
            return ApiResult<RefreshResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<RefreshResponse>(ex);
        }
    }

    public async Task<ApiResult<BaseResponse>> LogoutAsync(string accessToken)
    {
        using var httpRequest = CreateRequest(HttpMethod.Post, "api/auth/logout", accessToken, content: null);

        try
        {
            var result = await SendAsync<BaseResponse>(httpRequest, allowAutoRefresh: true);
            return ApiResult<BaseResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<BaseResponse>(ex);
        }
    }

    public async Task<ApiResult<SSOTicketResponse>> IssueSsoTicketAsync(string accessToken)
    {
        using var httpRequest = CreateRequest(HttpMethod.Post, "api/auth/sso-ticket", accessToken, content: null);

        try
        {
            var result = await SendAsync<SSOTicketResponse>(httpRequest, allowAutoRefresh: true);
            return ApiResult<SSOTicketResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<SSOTicketResponse>(ex);
        }
    }

    public async Task<ApiResult<HeartbeatResponse>> HeartbeatAsync(string accessToken)
    {
        // Heartbeat is the only GET in this class. HeartbeatService reads the status and
        // privacy_agreed fields from its result.
        using var httpRequest = CreateRequest(HttpMethod.Get, "api/auth/heartbeat", accessToken, content: null);

        try
        {
            var result = await SendAsync<HeartbeatResponse>(httpRequest, allowAutoRefresh: true);
            return ApiResult<HeartbeatResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<HeartbeatResponse>(ex);
        }
    }
}
