/*
 * Declares the profile response shapes and a ProfileService that fetches the signed-in user's
 * profile with an authenticated GET. On success, the data comes back in an ApiResult with status
 * OK; an ApiException becomes a failure result. LicenseMonitorService reads status from the nested
 * data and applies the profile to the user service.
 */
using System.Net.Http;
using Spine.MVVM.Service.Localization;
using Spine.MVVM.Service.User;

namespace Spine.MVVM.Service.Communication.Http;

/// <summary>
/// The profile itself sits in data, which may be null even when the call succeeds.
/// </summary>
public class UserProfileResponseWrapper
{
    public bool success { get; set; }
    public string? message { get; set; }
    public UserProfileResponse? data { get; set; }
}

public class UserProfileResponse
{
    public int user_id { get; set; }
    public string email { get; set; } = default!;
    public string? display_name { get; set; }
    public bool is_email_verified { get; set; }
    public string? org_name { get; set; }
    public string? org_code { get; set; }
    public bool is_org_admin { get; set; }
    /// <summary>
    /// Compared by LicenseMonitorService after trimming and upper-casing, against values such as
    /// SUSPENDED, PENDING_APPROVAL and LICENSE_ASSIGNED.
    /// </summary>
    public string status { get; set; } = default!;
    public DateTime created_at { get; set; }
}

public class ProfileService : ApiServiceBase, IProfileService
{
    public ProfileService(
        HttpClient client,
        IUserService userService,
        ILocalizationService localizationService)
        : base(client, userService, localizationService)
    {
    }

    public async Task<ApiResult<UserProfileResponseWrapper>> GetProfileAsync(string accessToken)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/user/profile", accessToken);

        try
        {
            // Requires a JWT; an ApiException from the send is converted below.
            var data = await SendAsync<UserProfileResponseWrapper>(request, requiredJwt: true);

            return ApiResult<UserProfileResponseWrapper>.Success(
                System.Net.HttpStatusCode.OK,
                data);
        }
        catch (ApiException ex)
        {
            return FailFromException<UserProfileResponseWrapper>(ex);
        }
    }
}
