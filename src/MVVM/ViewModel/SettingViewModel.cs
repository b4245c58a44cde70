/*
 * Shows and edits the settings screen: language goes through the localization service, while
 * developer mode, file logging and the log folder go through the settings store under the
 * signed-in user's e-mail. Refresh runs on each user change. It loads those values with _isLoading
 * set, so the property-change hooks skip saving, pushes the logging values into the log manager,
 * then announces every property. After loading, each toggle change is saved at once, and file
 * logging and the log folder are also applied to the log manager right away.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Spine.Common;
using Spine.MVVM.Model.Localization;
using Spine.Service;
using Spine.Service.Communication.Http;
using Spine.Service.Diagnostics;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.MVVM.ViewModel;

/// <summary>
/// Settings tab. Language is shared by all users; developer mode, file logging and the log folder
/// are saved per user, keyed by the signed-in e-mail.
/// </summary>
public partial class SettingViewModel : ViewModelBase
{
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILocalizationService _localizationService;
    private readonly IUserService _userService;
    private readonly ILogManager _logManager;
    private readonly IFolderPickerService _folderPickerService;
    private readonly IAccountPortalService _accountPortalService;

    /// <summary>
    /// Set while Refresh loads the saved values, so loading does not write them back.
    /// </summary>
    private bool _isLoading;

    public event Action? LogoutRequested;

    [ObservableProperty]
    private LanguageOption? selectedLanguage;

    [ObservableProperty]
    private bool isDeveloperModeEnabled;

    [ObservableProperty]
    private bool isFileLoggingEnabled;

    [ObservableProperty]
    private string logDirectory = string.Empty;

    public IReadOnlyList<LanguageOption> AvailableLanguages => _localizationService.AvailableLanguages;

    /// <summary>
    /// Settings are looked up by this key, so two sessions with the same e-mail share one set of
    /// saved values.
    /// </summary>
    public string UserKey => _userService.UserEmail;
    public string UserName => _userService.UserName;
    public string UserEmail => _userService.UserEmail;
    public string Organization => _userService.Organization;
    /// <summary>
    /// The enum value's name forms the key, e.g. SessionMode OnlineJwt reads
    /// Setting_SessionMode_OnlineJwt.
    /// </summary>
    public string SessionModeText => _localizationService.GetString($"Setting_SessionMode_{_userService.SessionMode}");
    public bool HasOfflineLeaseExpiry => _userService.OfflineLeaseExpiresAtUtc.HasValue;
    public string OfflineLeaseExpiryText =>
        _userService.OfflineLeaseExpiresAtUtc?.ToLocalTime().ToString("g", _localizationService.CurrentCulture) ?? string.Empty;
    public string AppVersionText => AppVersion.Current;

    public SettingViewModel(
        IAppSettingsService appSettingsService,
        ILocalizationService localizationService,
        IUserService userService,
        ILogManager logManager,
        IFolderPickerService folderPickerService,
        IAccountPortalService accountPortalService)
    {
        _appSettingsService = appSettingsService;
        _localizationService = localizationService;
        _userService = userService;
        _logManager = logManager;
        _folderPickerService = folderPickerService;
        _accountPortalService = accountPortalService;

        // Assigns the field, not the property, so the change hook does not call SetLanguage during
        // construction; it stays null when the current code is not in the list.
        selectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Code == _localizationService.CurrentLanguageCode);
        _localizationService.LanguageChanged += () => OnPropertyChanged(nameof(SessionModeText));
        // UserChanged may come from a network thread.
        _userService.UserChanged += () => Dispatcher.UIThread.Post(Refresh);
    }

    /// <summary>
    /// Reloads the signed-in user's settings and applies the logging ones to the log manager.
    /// </summary>
    public void Refresh()
    {
        _isLoading = true;
        try
        {
            IsDeveloperModeEnabled = _appSettingsService.GetDeveloperModeEnabled(UserKey);
            IsFileLoggingEnabled = _appSettingsService.GetFileLoggingEnabled(UserKey);
            var savedDirectory = _appSettingsService.GetLogDirectory(UserKey);
            // A blank saved folder leaves the log manager's current root in place, and that root
            // is what LogDirectory shows next.
            if (!string.IsNullOrWhiteSpace(savedDirectory))
                _logManager.SetLogDirectory(savedDirectory);
            LogDirectory = _logManager.LogRootDirectory;
            _logManager.SetFileLoggingEnabled(IsFileLoggingEnabled);
        }
        finally
        {
            _isLoading = false;
        }

        // An empty name tells bindings that every property changed, so the user details, session
        // mode and lease text are read again as well.
        OnPropertyChanged(string.Empty);
    }

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        // LocalizationService saves the applied language itself.
        if (value != null)
            _localizationService.SetLanguage(value.Code);
    }

    partial void OnIsDeveloperModeEnabledChanged(bool value)
    {
        if (!_isLoading)
            _appSettingsService.SetDeveloperModeEnabled(UserKey, value);
    }

    partial void OnIsFileLoggingEnabledChanged(bool value)
    {
        // Returns early while loading, because Refresh applies the loaded value to the log manager
        // itself at its end.
        if (_isLoading) return;
        _appSettingsService.SetFileLoggingEnabled(UserKey, value);
        _logManager.SetFileLoggingEnabled(value);
    }

    [RelayCommand]
    private async Task ChangeLogDirectory()
    {
        var path = await _folderPickerService.PickFolderAsync(_localizationService.GetString("Setting_LogFolder_PickTitle"), LogDirectory);
        // A cancelled picker or a blank path changes nothing.
        if (string.IsNullOrWhiteSpace(path))
            return;

        // The path is saved for the user, applied to the log manager, then shown; LogDirectory has
        // no change hook, so this command does all three.
        _appSettingsService.SetLogDirectory(UserKey, path);
        _logManager.SetLogDirectory(path);
        LogDirectory = path;
    }

    [RelayCommand]
    private Task ManageAccount() => _accountPortalService.OpenAccountManagementAsync();

    [RelayCommand]
    private void Logout() => LogoutRequested?.Invoke();
}
