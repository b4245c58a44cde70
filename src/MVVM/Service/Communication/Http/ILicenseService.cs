/*
 * Reads the license list and the active seat, and both calls take an access token.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface ILicenseService
{
    Task<ApiResult<UserLicenseListResponse>> GetMyLicensesAsync(string accessToken);
    Task<ApiResult<ActiveSeatResponse>> GetActiveSeatAsync(string accessToken);
}
