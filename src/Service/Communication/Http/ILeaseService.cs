/*
 * Gets the lease public key and issues a lease for an access token and hwid.
 */
using System.Threading.Tasks;

namespace Spine.Service.Communication.Http;

public interface ILeaseService
{
    Task<ApiResult<LeasePublicKeyResponse>> GetLeasePublicKeyAsync();
    Task<ApiResult<IssueLeaseResponse>> IssueLeaseAsync(string accessToken, string hwid);
}
