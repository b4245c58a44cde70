/*
 * Fetches the lease public key, and issues a lease for an access token and a hardware id.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface ILeaseService
{
	Task<ApiResult<LeasePublicKeyResponse>> GetLeasePublicKeyAsync();
	Task<ApiResult<IssueLeaseResponse>> IssueLeaseAsync(string accessToken, string hwid);
}
