/*
 * Get and set pairs for application settings. Language, the last login email, the remembered-email
 * flag, the dismissed update and release-notes versions, and device role assignments take no key.
 * Developer mode, file logging, HandSDK and the log directory take a userKey, so each of these can
 * hold a separate value per key. Device roles are read and written as a whole dictionary from
 * string to GloveDeviceRole.
 */
using System.Collections.Generic;
using Spine.Common.Enums;

namespace Spine.Service;

public interface IAppSettingsService
{
    string GetLanguageCode();
    void SetLanguageCode(string languageCode);

    string GetLastLoginEmail();
    void SetLastLoginEmail(string email);

    bool GetRememberEmail();
    void SetRememberEmail(bool enabled);

    string GetUpdateDismissedVersion();
    void SetUpdateDismissedVersion(string version);

    string GetReleaseNotesDismissedVersion();
    void SetReleaseNotesDismissedVersion(string version);

    bool GetDeveloperModeEnabled(string userKey);
    void SetDeveloperModeEnabled(string userKey, bool enabled);

    bool GetFileLoggingEnabled(string userKey);
    void SetFileLoggingEnabled(string userKey, bool enabled);

    Dictionary<string, GloveDeviceRole> GetDeviceRoleAssignment();
    void SetDeviceRoleAssignment(Dictionary<string, GloveDeviceRole> assignment);

    public bool GetHandSDKEnabled(string userKey);
    public void SetHandSDKEnabled(string userKey, bool enabled);

    string GetLogDirectory(string userKey);
    void SetLogDirectory(string userKey, string path);
}
