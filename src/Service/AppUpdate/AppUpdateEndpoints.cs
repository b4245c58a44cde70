/*
 * Builds update-server URLs by joining one shared base with the Android channel folder and file
 * names.
 */
namespace Spine.Service.AppUpdate;

internal static class AppUpdateEndpoints
{
    public const string UpdateBaseUrl =
        "https://updates.vendor.example/UPDATE_CHANNEL_TOKEN/";

    public const string AndroidChannel = "android-arm64-dist";

    /// <summary>
    /// The channel name appears twice, as the folder and inside the file name:
    /// "android-arm64-dist/releases.android-arm64-dist.json" after the base.
    /// </summary>
    public static string AndroidManifestUrl =>
        UpdateBaseUrl + AndroidChannel + "/releases." + AndroidChannel + ".json";

    public static string AndroidApkUrl(string fileName) =>
        UpdateBaseUrl + AndroidChannel + "/" + fileName;
}
