/*
 * Result type of IAppUpdateService.EnsureInstallPermissionAsync; NotRequired is the zero default.
 */
namespace Spine.Service.AppUpdate;

public enum AppUpdatePermissionState
{
    NotRequired,
    Granted,
    RequestedUserAction,
    Unavailable,
}
