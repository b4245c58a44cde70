/*
 * Declares the response shapes for the user's license list and active seat, plus a LicenseService
 * that fetches them with two authenticated GETs through ApiServiceBase. Each method attaches the
 * given access token, marks the request as requiring a JWT, and wraps the returned data in a
 * success result with status OK. An ApiException becomes a failure result through
 * FailFromException, and other exceptions propagate. LicenseMonitorService uses GetMyLicensesAsync
 * to find the platform license.
 */
using System.Net.Http;
using Spine.MVVM.Service.Localization;
using Spine.MVVM.Service.User;

namespace Spine.MVVM.Service.Communication.Http;

/// <summary>
/// A null licenses list is treated by LicenseMonitorService as a failed query, not as an empty one.
/// </summary>
public class UserLicenseListResponse
{
    public bool success { get; set; }
    public string? message { get; set; }
    public List<UserLicense>? licenses { get; set; }
}

/// <summary>
/// Every field is nullable, so fields missing from the JSON are left null.
/// </summary>
public class UserLicense
{
    public int? license_id { get; set; }
    public string? permission_code { get; set; }
    public string? permission_name { get; set; }

    public int? total_seats { get; set; }
    public int? used_seats { get; set; }
    public int? available_seats { get; set; }

    /// <summary>
    /// LicenseMonitorService converts this with ToUniversalTime before comparing it with the
    /// current time.
    /// </summary>
    public DateTime? expires_at { get; set; }
    public int? days_remaining { get; set; }

    /// <summary>
    /// LicenseMonitorService compares this case-insensitively with "active".
    /// </summary>
    public string? status { get; set; }

    public DateTime? assigned_at { get; set; }
    public DateTime? can_change_until { get; set; }
    public bool? can_change { get; set; }
}

/// <summary>
/// Every field is nullable, including the flag saying whether a seat is active.
/// </summary>
public class ActiveSeatResponse
{
    public bool? has_active_seat { get; set; }
    public int? license_id { get; set; }
    public int? seat_id { get; set; }
    public string? permission_code { get; set; }
    public string? permission_name { get; set; }
    public string? status { get; set; }
    public string? message { get; set; }
}

public interface ILicenseService
{
    Task<ApiResult<UserLicenseListResponse>> GetMyLicensesAsync(string accessToken);
    Task<ApiResult<ActiveSeatResponse>> GetActiveSeatAsync(string accessToken);
}

public class LicenseService : ApiServiceBase, ILicenseService
{
    public LicenseService(
        HttpClient client,
        IUserService userService,
        ILocalizationService localizationService)
        : base(client, userService, localizationService)
    {
    }

    public async Task<ApiResult<UserLicenseListResponse>> GetMyLicensesAsync(string accessToken)
    {
        // The token goes to CreateRequest, and requiredJwt is set to true on the send.
        using var request = CreateRequest(HttpMethod.Get, "api/user/licenses", accessToken);

        try
        {
            var data = await SendAsync<UserLicenseListResponse>(request, requiredJwt: true);

            // The status is fixed at OK rather than read from the response.
            return ApiResult<UserLicenseListResponse>.Success(
                System.Net.HttpStatusCode.OK,
                data);
        }
        catch (ApiException ex)
        {
            // Failures are returned as a result value instead of thrown.
            return FailFromException<UserLicenseListResponse>(ex);
        }
    }

    public async Task<ApiResult<ActiveSeatResponse>> GetActiveSeatAsync(string accessToken)
    {
        // Same flow as GetMyLicensesAsync, against the active-seat endpoint.
        using var request = CreateRequest(HttpMethod.Get, "api/user/active-seat", accessToken);

        try
        {
            var data = await SendAsync<ActiveSeatResponse>(request, requiredJwt: true);

            return ApiResult<ActiveSeatResponse>.Success(
                System.Net.HttpStatusCode.OK,
                data);
        }
        catch (ApiException ex)
        {
            return FailFromException<ActiveSeatResponse>(ex);
        }
    }
}
