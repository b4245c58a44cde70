/*
 * Declares one async call that opens account management and returns a bool.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface IAccountPortalService
{
    Task<bool> OpenAccountManagementAsync();
}
