/*
 * Holds app-wide values (language, last e-mail, dismissed versions, device roles) and per-user
 * values keyed by a user string in one in-memory SettingsData, loaded once in the constructor.
 * Each setter goes through Update, which applies the change and rewrites the whole file under one
 * lock, so writes never interleave. Per-user setters first create the user's entry when it is
 * missing. Per-user getters never create entries, so reading an unknown user gives defaults
 * without touching the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Spine.Common.Enums;

namespace Spine.Service;

/// <summary>
/// Keeps every setting in one JSON file in the local app data folder and writes it on each change.
/// Every failure is swallowed: a failed load reads as defaults, a failed save keeps the old file.
/// </summary>
public class AppSettingsService : IAppSettingsService
{
    private const string SettingsFileName = "settings.json";
    private readonly string _settingsFilePath;
    private readonly object _lock = new();
    private readonly SettingsData _data;

    public AppSettingsService()
    {
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Spine"
        );
        // Creating the folder first lets later writes succeed on a first run; it does nothing when
        // the folder already exists.
        Directory.CreateDirectory(appDataRoot);
        _settingsFilePath = Path.Combine(appDataRoot, SettingsFileName);
        _data = Load();
    }

    public string GetLanguageCode() => _data.LanguageCode;
    public void SetLanguageCode(string languageCode) => Update(d => d.LanguageCode = languageCode);

    public string GetLastLoginEmail() => _data.LastLoginEmail;
    public void SetLastLoginEmail(string email) => Update(d => d.LastLoginEmail = email ?? string.Empty);

    public bool GetRememberEmail() => _data.RememberEmail;
    public void SetRememberEmail(bool enabled) => Update(d => d.RememberEmail = enabled);

    public string GetUpdateDismissedVersion() => _data.UpdateDismissedVersion;
    public void SetUpdateDismissedVersion(string version) => Update(d => d.UpdateDismissedVersion = version ?? string.Empty);

    public string GetReleaseNotesDismissedVersion() => _data.ReleaseNotesDismissedVersion;
    public void SetReleaseNotesDismissedVersion(string version) => Update(d => d.ReleaseNotesDismissedVersion = version ?? string.Empty);

    public bool GetDeveloperModeEnabled(string userKey) => GetUser(userKey).DeveloperMode;
    public void SetDeveloperModeEnabled(string userKey, bool enabled) => UpdateUser(userKey, u => u.DeveloperMode = enabled);

    public bool GetFileLoggingEnabled(string userKey) => GetUser(userKey).FileLogging;
    public void SetFileLoggingEnabled(string userKey, bool enabled) => UpdateUser(userKey, u => u.FileLogging = enabled);

    /// <summary>
    /// Both directions copy the dictionary, so a caller changing its copy does not alter the stored
    /// map until it calls the setter.
    /// </summary>
    public Dictionary<string, GloveDeviceRole> GetDeviceRoleAssignment() => new(_data.DeviceRoleAssignment);
    public void SetDeviceRoleAssignment(Dictionary<string, GloveDeviceRole> assignment) => Update(d => d.DeviceRoleAssignment = new(assignment));

    public bool GetHandSDKEnabled(string userKey) => GetUser(userKey).HandSdkEnabled;
    public void SetHandSDKEnabled(string userKey, bool enabled) => UpdateUser(userKey, u => u.HandSdkEnabled = enabled);

    public string GetLogDirectory(string userKey) => GetUser(userKey).LogDirectory;
    public void SetLogDirectory(string userKey, string path) => UpdateUser(userKey, u => u.LogDirectory = path ?? string.Empty);

    private UserSettings GetUser(string userKey)
    {
        lock (_lock)
        {
            // A null key maps to the empty key, the same one UpdateUser writes to; an unknown user
            // gets a fresh default object that is not stored, so changes to it are lost.
            return _data.Users.TryGetValue(userKey ?? string.Empty, out var user) ? user : new UserSettings();
        }
    }

    private void UpdateUser(string userKey, Action<UserSettings> change)
    {
        Update(d =>
        {
            var key = userKey ?? string.Empty;
            // The first write for a user adds the entry, e.g. a new e-mail turning on file logging
            // creates one with FileLogging true and the other fields at defaults.
            if (!d.Users.TryGetValue(key, out var user))
            {
                user = new UserSettings();
                d.Users[key] = user;
            }

            change(user);
        });
    }

    private void Update(Action<SettingsData> change)
    {
        lock (_lock)
        {
            // The change stays in memory even when the write below fails, so the value holds for
            // this run and is lost only at the next start.
            change(_data);
            try
            {
                File.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // ignore settings write failures
            }
        }
    }

    private SettingsData Load()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                // A file holding the JSON literal null also falls back to defaults; names are
                // matched case-sensitively, which fits because Update writes the same property
                // names.
                return JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(_settingsFilePath)) ?? new SettingsData();
            }
        }
        catch
        {
            // a corrupt file reads as defaults
        }

        return new SettingsData();
    }

    private sealed class SettingsData
    {
        /// <summary>
        /// These defaults are what a missing file, a corrupt file or an absent property reads as.
        /// </summary>
        public string LanguageCode { get; set; } = "ko";
        public string LastLoginEmail { get; set; } = string.Empty;
        public bool RememberEmail { get; set; }
        public string UpdateDismissedVersion { get; set; } = string.Empty;
        public string ReleaseNotesDismissedVersion { get; set; } = string.Empty;
        public Dictionary<string, GloveDeviceRole> DeviceRoleAssignment { get; set; } = new();
        public Dictionary<string, UserSettings> Users { get; set; } = new();
    }

    private sealed class UserSettings
    {
        public bool DeveloperMode { get; set; }
        public bool FileLogging { get; set; }
        public bool HandSdkEnabled { get; set; }
        public string LogDirectory { get; set; } = string.Empty;
    }
}
