/*
 * Both headset checks are fixed to false, so ShouldFitUiToScreen is always true.
 */
namespace Spine.Service.View;

/// <summary>
/// Identifies Android XR headsets.
/// </summary>
public static class AndroidDeviceInfo
{
    public static bool IsQuest => false;

    public static bool IsAndroidXr => false;

    public static bool IsXrHeadset => IsQuest || IsAndroidXr;

    public static bool ShouldFitUiToScreen => !IsXrHeadset;
}
