/*
 * A single async call that opens account management and returns a bool.
 */
using System.Threading.Tasks;

namespace Spine.Service.Communication.Http;

public interface IAccountPortalService
{
    Task<bool> OpenAccountManagementAsync();
}
