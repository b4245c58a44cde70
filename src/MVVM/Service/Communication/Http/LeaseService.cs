/*
 * Defines the request and response shapes for the lease endpoints and a LeaseService that calls
 * them through ApiServiceBase. GetLeasePublicKeyAsync sends a GET without a token. IssueLeaseAsync
 * posts the hardware id as JSON along with the access token. Both wrap returned data in a success
 * result and turn an ApiException into a failure result through FailFromException. Other exception
 * types are not caught here.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Spine.MVVM.Service.Localization;
using Spine.MVVM.Service.User;

namespace Spine.MVVM.Service.Communication.Http;

/// <summary>
/// JSON body for POST api/user/lease.
/// </summary>
public class IssueLeaseRequest
{
    public string hwid { get; set; } = default!;
}

/// <summary>
/// Response to a lease request; every field except success is nullable.
/// </summary>
public class IssueLeaseResponse
{
    public bool success { get; set; }
    public string? message { get; set; }
    public string? payload { get; set; }
    public string? signature { get; set; }
    public DateTime? lease_exp { get; set; }
    public DateTime? license_exp { get; set; }
}

public class LeasePublicKeyResponse
{
    public string public_key { get; set; } = default!;
}

/// <summary>
/// 라이선스 서버와 통신하는 리스 서비스 구현체.
/// </summary>
public class LeaseService : ApiServiceBase, ILeaseService
{
    public LeaseService(
        HttpClient client,
        IUserService userService,
        ILocalizationService localizationService)
        : base(client, userService, localizationService)
    {
    }

    public async Task<ApiResult<LeasePublicKeyResponse>> GetLeasePublicKeyAsync()
    {
        // No token is attached and requiredJwt is false, so this call works before login.
        using var request = CreateRequest(HttpMethod.Get, "api/auth/lease/public-key", accessToken: null);

        try
        {
            var data = await SendAsync<LeasePublicKeyResponse>(request, requiredJwt: false);

            // The status is fixed at OK here rather than read from the response, since SendAsync
            // hands back only the data.
            return ApiResult<LeasePublicKeyResponse>.Success(
                System.Net.HttpStatusCode.OK,
                data);
        }
        catch (ApiException ex)
        {
            return FailFromException<LeasePublicKeyResponse>(ex);
        }
    }

    public async Task<ApiResult<IssueLeaseResponse>> IssueLeaseAsync(
        string accessToken,
        string hwid)
    {
        // Serialized with the shared ApiJson.Default options.
        var requestBody = JsonSerializer.Serialize(new IssueLeaseRequest
        {
            hwid = hwid
        }, ApiJson.Default);

        // Both content and request are disposed when the method returns, after the send completes.
        using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
        using var request = CreateRequest(HttpMethod.Post, "api/user/lease", accessToken, content);

        try
        {
            var data = await SendAsync<IssueLeaseResponse>(request, requiredJwt: true);

            return ApiResult<IssueLeaseResponse>.Success(
                System.Net.HttpStatusCode.OK,
                data);
        }
        catch (ApiException ex)
        {
            // Failures come back as a result value rather than an exception.
            return FailFromException<IssueLeaseResponse>(ex);
        }
    }
}
