/*
 * ShouldLog returns true for every key, so nothing is throttled.
 */
namespace Spine.Service.Diagnostics;

internal static class FrameLogThrottle
{
    public static bool ShouldLog(string key)
    {
        return true;
    }
}
