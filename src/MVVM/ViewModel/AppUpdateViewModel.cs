/*
 * Drives the update popup, the "what's new" popup and the download-then-install flow from the
 * results of an update service. CheckForUpdateAsync either records a newer release and opens the
 * update popup, or, when none exists, may open the release notes for the running version.
 * UpdateNow checks install permission, downloads with progress, disconnects devices through a
 * MainViewModel taken from the service provider, and then applies the update. One cancellation
 * source is shared by UpdateNow, ClosePopup and Dispose, so closing the popup aborts a running
 * attempt. Localized texts are computed on every read and refreshed by raising change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Spine.Service;
using Spine.Service.AppUpdate;
using Spine.Service.Localization;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Spine.MVVM.ViewModel
{
    /// <summary>
    /// 앱 업데이트 팝업 상태와 명령을 관리한다.
    /// 마지막 확인 버전 대비 새 버전 여부를 판정하고, 다운로드·설치·재설치 흐름을 제어한다.
    /// </summary>
    public partial class AppUpdateViewModel : ViewModelBase, IDisposable
    {
        // ========== Fields ==========
        private readonly IAppUpdateService _updateService;
        private readonly IUrlOpenerService _urlOpener;
        private readonly IReleaseNotesService _releaseNotesService;
        private readonly IAppSettingsService _appSettingsService;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Used only to look up MainViewModel at install time, so it is resolved when needed rather
        /// than injected.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// Non-null only while UpdateNow is between starting a download and its finally block;
        /// ClosePopup and Dispose cancel it if present.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Makes Dispose idempotent.
        /// </summary>
        private bool _disposed;

        // ========== Observable Properties ==========
        [ObservableProperty]
        private bool hasUpdateNotification;

        /// <summary>
        /// Opened automatically by CheckForUpdateAsync, or by OpenPopup from the notification
        /// button.
        /// </summary>
        [ObservableProperty]
        private bool isUpdatePopupOpen;

        /// <summary>
        /// Empty until a check finds a release; ClosePopup will not save a dismissal while it is
        /// empty.
        /// </summary>
        [ObservableProperty]
        private string latestVersion = string.Empty;

        /// <summary>
        /// Reset to false every time the update popup opens, so a dismissal must be chosen again
        /// for each showing.
        /// </summary>
        [ObservableProperty]
        private bool isDismissChecked;

        [ObservableProperty]
        private bool isDownloading;

        /// <summary>
        /// Set to 0 before each download and then updated by the Progress&lt;int&gt; callback in
        /// UpdateNow.
        /// </summary>
        [ObservableProperty]
        private int downloadProgress;

        /// <summary>
        /// Set only by a failed attempt that was not cancelled; cleared when the popup opens or a
        /// new attempt starts.
        /// </summary>
        [ObservableProperty]
        private bool hasDownloadFailed;

        [ObservableProperty]
        private bool isInstalling;

        /// <summary>
        /// Set when the permission check asks for user action or reports Unavailable; UpdateNow
        /// stops before downloading in that case.
        /// </summary>
        [ObservableProperty]
        private bool needsInstallPermission;

        /// <summary>
        /// Chooses between the two guidance messages in InstallPermissionText.
        /// </summary>
        [ObservableProperty]
        private bool isInstallPermissionUnavailable;

        [ObservableProperty]
        private bool isWhatsNewPopupOpen;

        [ObservableProperty]
        private bool isWhatsNewDismissChecked;

        // ========== Computed Properties ==========
        /// <summary>
        /// 현재 플랫폼이 OS 설치 UI를 시작한 뒤 앱을 직접 재시작해야 하는지 나타낸다.
        /// </summary>
        public bool RequiresManualRestart => _updateService.IsSupported && !_updateService.RestartsAutomatically;

        /// <summary>다운로드 또는 설치가 진행 중이어서 닫기 버튼을 중단 의미로 표시한다.</summary>
        public bool IsBusy => IsDownloading || IsInstalling;

        /// <summary>
        /// These getters ask the localization service on every read and cache nothing, so a change
        /// notification is enough to refresh the UI.
        /// </summary>
        public string PopupTitleText => _localizationService.GetString("AppUpdate_Popup_Title");
        /// <summary>
        /// Embeds LatestVersion, so OnLatestVersionChanged raises it again.
        /// </summary>
        public string PopupMessageText => _localizationService.Format("AppUpdate_Popup_Message", LatestVersion);
        public string UpdateNowText => _localizationService.GetString("AppUpdate_Popup_UpdateNow");
        public string DismissText => _localizationService.GetString("AppUpdate_Popup_Dismiss");
        public string DownloadFailedText => _localizationService.GetString("AppUpdate_Popup_DownloadFailed");
        public string PanelMessageText => _localizationService.Format("AppUpdate_Panel_Message", LatestVersion);
        public string PanelUpdateButtonText => _localizationService.GetString("AppUpdate_Panel_UpdateButton");
        /// <summary>
        /// Depends on IsBusy; the IsDownloading and IsInstalling change hooks raise it.
        /// </summary>
        public string CloseButtonText => IsBusy
            ? _localizationService.GetString("AppUpdate_Popup_Cancel")
            : _localizationService.GetString("AppUpdate_Popup_Close");

        // ========== What's New Popup Text Properties ==========
        public string WhatsNewTitleText => _localizationService.Format("AppUpdate_WhatsNew_Title", _updateService.CurrentVersion);
        /// <summary>
        /// Uses the running version, not LatestVersion, because this popup describes the build
        /// already installed.
        /// </summary>
        public string WhatsNewMessageText => _localizationService.Format("AppUpdate_WhatsNew_Message", _updateService.CurrentVersion);
        public string WhatsNewConfirmText => _localizationService.GetString("AppUpdate_WhatsNew_Confirm");
        public string OpenReleaseNotesText => _localizationService.GetString("AppUpdate_OpenReleaseNotes");

        // ========== Android Install UI Properties ==========
        /// <summary>권한이 필요할 때는 허용 방법을, 사용자가 출처 불명 설치를 차단한 경우에는 해제 방법을 안내한다.</summary>
        public string InstallPermissionText => IsInstallPermissionUnavailable
            ? _localizationService.GetString("AppUpdate_Android_PermissionUnavailable")
            : _localizationService.GetString("AppUpdate_Android_PermissionRequired");

        public string GrantInstallPermissionText => _localizationService.GetString("AppUpdate_Android_GrantPermission");
        public string InstallingText => _localizationService.GetString("AppUpdate_Android_Installing");
        public string NoAutoRestartText => _localizationService.GetString("AppUpdate_Android_NoAutoRestart");

        /// <summary>
        /// Subscribes to LanguageChanged; only Dispose removes the subscription, so the
        /// localization service keeps this instance reachable until then.
        /// </summary>
        public AppUpdateViewModel(
            IAppUpdateService updateService,
            IReleaseNotesService releaseNotesService,
            IAppSettingsService appSettingsService,
            ILocalizationService localizationService,
            IServiceProvider services,
            IUrlOpenerService urlOpener)
        {
            _urlOpener = urlOpener;
            _updateService = updateService;
            _releaseNotesService = releaseNotesService;
            _appSettingsService = appSettingsService;
            _localizationService = localizationService;
            _services = services;
            _localizationService.LanguageChanged += OnLanguageChanged;
        }

        // ========== Update Check ==========
        /// <summary>
        /// Velopack 원격 저장소에서 새 버전을 확인한다.
        /// 새 버전이 있고 마지막으로 "다시 보지 않기"한 버전과 다르면 팝업을 연다.
        /// </summary>
        public async Task CheckForUpdateAsync()
        {
            // Unsupported platforms get neither popup, not even the release notes.
            if (!_updateService.IsSupported)
            {
                return;
            }

            var result = await _updateService.CheckForUpdateAsync();
            // A null result means no newer release. The update state is cleared and only then is
            // the what's new popup considered, so the two popups never open from the same check.
            if (result is null)
            {
                HasUpdateNotification = false;
                IsUpdatePopupOpen = false;
                await ShowWhatsNewIfNeededAsync();
                return;
            }

            LatestVersion = result.LatestVersion;
            HasUpdateNotification = true;

            // Case-insensitive match. For example, with a dismissed "1.2.0" and a latest "1.2.0"
            // it returns early. HasUpdateNotification stays true, so the panel button can still
            // reopen the popup.
            if (string.Equals(
                _appSettingsService.GetUpdateDismissedVersion(),
                result.LatestVersion,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Clears state left from an earlier showing before opening.
            IsDismissChecked = false;
            HasDownloadFailed = false;
            IsUpdatePopupOpen = true;
        }

        /// <summary>
        /// 사용자가 현재 버전의 릴리스노트를 닫지 않았고 릴리스노트가 있으면 표시한다.
        /// </summary>
        private async Task ShowWhatsNewIfNeededAsync()
        {
            // Compares the running version with the stored release-notes dismissal using the same
            // case-insensitive rule as the update check.
            var version = _updateService.CurrentVersion;
            if (string.Equals(
                _appSettingsService.GetReleaseNotesDismissedVersion(),
                version,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var languageCode = _appSettingsService.GetLanguageCode();
            var notes = await _releaseNotesService.GetNotesAsync(version, languageCode);
            // Whitespace-only notes count as missing.
            if (string.IsNullOrWhiteSpace(notes))
            {
                return; // 릴리스노트가 준비되지 않았으면 빈 팝업을 띄우지 않음
            }

            IsWhatsNewDismissChecked = false;
            IsWhatsNewPopupOpen = true;
        }

        // ========== Commands ==========
        [RelayCommand]
        private async Task UpdateNow()
        {
            // Ignores repeated invocations while an attempt is already downloading or installing.
            if (IsDownloading || IsInstalling)
            {
                return;
            }

            // Clears the flags from a previous attempt so stale error or permission guidance
            // disappears.
            HasDownloadFailed = false;
            NeedsInstallPermission = false;
            IsInstallPermissionUnavailable = false;

            var permissionState = await _updateService.EnsureInstallPermissionAsync();
            // Stops before any download. The user must run GrantInstallPermission and then
            // UpdateNow again; every other state proceeds.
            if (permissionState is AppUpdatePermissionState.RequestedUserAction or AppUpdatePermissionState.Unavailable)
            {
                NeedsInstallPermission = true;
                IsInstallPermissionUnavailable = permissionState == AppUpdatePermissionState.Unavailable;
                return;
            }

            DownloadProgress = 0;
            IsDownloading = true;
            // A fresh source for this attempt, which lets ClosePopup cancel both the download and
            // the apply step.
            _downloadCts = new CancellationTokenSource();

            try
            {
                // Progress<int> captures the current synchronization context when it is
                // constructed, so reports update DownloadProgress there.
                var progress = new Progress<int>(p => DownloadProgress = p);
                await _updateService.DownloadUpdateAsync(progress, _downloadCts.Token);

                IsDownloading = false;
                IsInstalling = true;

                try
                {
                    // If MainViewModel is not registered, the disconnect is skipped and
                    // installation continues.
                    if (_services.GetService(typeof(MainViewModel)) is MainViewModel main)
                    {
                        await main.DisconnectAllDevicesAsync();
                    }
                }
                catch
                {
                    // 연결 정리 실패가 설치를 막아서는 안 됨 (프로세스 종료 시 OS가 회수)
                }

                // Receives the same token, so closing the popup during install still signals
                // cancellation.
                await _updateService.ApplyUpdateAsync(_downloadCts.Token);
            }
            catch (OperationCanceledException)
            {
                // 사용자가 다운로드를 중단함
            }
            catch (Exception)
            {
                // Any other failure, including one from ApplyUpdateAsync, shows the failure
                // message; cancellation does not.
                HasDownloadFailed = true;
            }
            finally
            {
                // Runs on every outcome: both busy flags drop and the source is disposed and
                // cleared, so ClosePopup and the next attempt never touch a used source.
                IsDownloading = false;
                IsInstalling = false;
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }

        [RelayCommand]
        private async Task GrantInstallPermission()
        {
            var permissionState = await _updateService.EnsureInstallPermissionAsync();
            // Any state other than Granted or NotRequired keeps the guidance visible; only
            // Unavailable switches it to the "blocked" wording.
            NeedsInstallPermission = permissionState is not AppUpdatePermissionState.Granted and not AppUpdatePermissionState.NotRequired;
            IsInstallPermissionUnavailable = permissionState == AppUpdatePermissionState.Unavailable;
        }

        [RelayCommand]
        private void ClosePopup()
        {
            // Cancels a running attempt; the finally block in UpdateNow then clears the busy
            // state.
            _downloadCts?.Cancel();
            // The saved version makes CheckForUpdateAsync stop opening the popup automatically for
            // that release.
            if (IsDismissChecked && !string.IsNullOrEmpty(LatestVersion))
            {
                _appSettingsService.SetUpdateDismissedVersion(LatestVersion);
            }
            IsUpdatePopupOpen = false;
        }

        /// <summary>메인 화면의 업데이트 알림 버튼으로 팝업을 다시 연다.</summary>
        [RelayCommand]
        private void OpenPopup()
        {
            // Does nothing until a check has found a release.
            if (!HasUpdateNotification)
            {
                return;
            }

            IsDismissChecked = false;
            HasDownloadFailed = false;
            IsUpdatePopupOpen = true;
        }

        [RelayCommand]
        private void ConfirmWhatsNew()
        {
            if (IsWhatsNewDismissChecked)
            {
                // The saved running version makes ShowWhatsNewIfNeededAsync skip this release from
                // then on.
                _appSettingsService.SetReleaseNotesDismissedVersion(_updateService.CurrentVersion);
            }
            IsWhatsNewPopupOpen = false;
        }

        [RelayCommand]
        private void OpenCurrentReleaseNotes() => OpenReleaseNotesPage(_updateService.CurrentVersion);

        private void OpenReleaseNotesPage(string version)
        {
            // Does nothing for an empty or whitespace version.
            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            var language = _appSettingsService.GetLanguageCode();
            // Only "ko" and "en" pages are addressed; any other code, for example "ja", falls back
            // to "ko".
            if (language != "ko" && language != "en")
            {
                language = "ko";
            }

            // The page address combines the language and the version prefixed with "v".
            _urlOpener.Open($"https://www.vendor-site.example/{language}/download/v{version}");
        }
        // ========== Language ==========
        private void OnLanguageChanged()
        {
            // Every localized text is raised because none of them is cached.
            OnPropertyChanged(nameof(PopupTitleText));
            OnPropertyChanged(nameof(PopupMessageText));
            OnPropertyChanged(nameof(UpdateNowText));
            OnPropertyChanged(nameof(DismissText));
            OnPropertyChanged(nameof(DownloadFailedText));
            OnPropertyChanged(nameof(PanelMessageText));
            OnPropertyChanged(nameof(PanelUpdateButtonText));
            OnPropertyChanged(nameof(CloseButtonText));
            OnPropertyChanged(nameof(WhatsNewTitleText));
            OnPropertyChanged(nameof(WhatsNewMessageText));
            OnPropertyChanged(nameof(WhatsNewConfirmText));
            OnPropertyChanged(nameof(OpenReleaseNotesText));
            OnPropertyChanged(nameof(InstallPermissionText));
            OnPropertyChanged(nameof(GrantInstallPermissionText));
            OnPropertyChanged(nameof(InstallingText));
            OnPropertyChanged(nameof(NoAutoRestartText));
        }

        // ========== Notify changed ==========
        partial void OnLatestVersionChanged(string value)
        {
            // Both messages embed the version.
            OnPropertyChanged(nameof(PopupMessageText));
            OnPropertyChanged(nameof(PanelMessageText));
        }

        partial void OnIsDownloadingChanged(bool value)
        {
            // IsBusy and CloseButtonText are derived from this flag and are not notified by the
            // generator on their own.
            OnPropertyChanged(nameof(CloseButtonText));
            OnPropertyChanged(nameof(IsBusy));
        }

        partial void OnIsInstallingChanged(bool value)
        {
            OnPropertyChanged(nameof(CloseButtonText));
            OnPropertyChanged(nameof(IsBusy));
        }

        /// <summary>
        /// Switches the permission guidance wording.
        /// </summary>
        partial void OnIsInstallPermissionUnavailableChanged(bool value) => OnPropertyChanged(nameof(InstallPermissionText));

        // ========== Dispose ==========
        public void Dispose()
        {
            // Repeated calls return here, so the handler is removed and the source cancelled only
            // once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _localizationService.LanguageChanged -= OnLanguageChanged;
            // Cancels a running attempt before the source is released.
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
        }
    }
}
