/*
 * Reports an update only when both strings parse as System.Version and the server's version is
 * strictly greater; a blank string returns false.
 */
namespace Spine.Service.Firmware;

public static class FirmwareVersionComparer
{
    public static bool IsNewer(string serverVersion, string deviceVersion)
    {
        if (string.IsNullOrWhiteSpace(serverVersion) || string.IsNullOrWhiteSpace(deviceVersion))
        {
            return false;
        }

        // Components compare numerically, so "1.2.10" beats "1.2.9". "v1.2" fails to parse and
        // gives false. "1.2.0" counts as newer than "1.2", because a missing build number ranks
        // lower than 0.
        return Version.TryParse(serverVersion, out var server) &&
               Version.TryParse(deviceVersion, out var device) &&
               server > device;
    }
}
