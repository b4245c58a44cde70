/*
 * Drives the login screen: it exposes email, password and status text to the view, signs in
 * online, then fetches the profile and an offline lease, and when the network is down tries to
 * sign in from a lease saved on disk. InitializeAsync must run once after construction. It runs
 * the first connectivity check and, if offline, the restore path; after that, drops in
 * connectivity start the restore through the IsInternetAvailable change hook. Error and
 * offline-status texts are kept as localization keys plus arguments so a language change can
 * re-render them. Dispose detaches the two service event handlers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Text.Json;
using Spine.MVVM.Model.Offline;
using Spine.Service;
using Spine.Service.Communication.Http;
using Spine.Service.Localization;
using Spine.Service.Offline;
using Spine.Service.User;

namespace Spine.MVVM.ViewModel
{
    public partial class LoginViewModel : ViewModelBase, IDisposable
    {
        private readonly IAuthService _authService;
        private readonly IUrlOpenerService _urlOpener;
        private readonly IUserService _userService;
        private readonly IProfileService _profileService;
        private readonly ILeaseService _leaseService;
        private readonly IHardwareIdService _hardwareIdService;
        private readonly IOfflineLeaseStoreService _offlineLeaseStoreService;
        private readonly IOfflineLeaseVerifier _offlineLeaseVerifier;
        private readonly IProtectedTimeStateService _protectedTimeStateService;
        private readonly ILocalizationService _localizationService;
        private readonly IConnectivityService _connectivityService;
        private readonly IAppSettingsService _appSettingsService;
        /// <summary>
        /// Set while a restore is in progress so that overlapping triggers, such as the change hook
        /// and an explicit call, run only one restore at a time.
        /// </summary>
        private bool _isOfflineRestoreRunning;
        private bool _isInitialized;
        private bool _hasCompletedInitialConnectivityCheck;
        /// <summary>
        /// Key and arguments of the last localized error; cleared when the message is set as raw
        /// text or reset, so OnLanguageChanged re-translates only messages that came from a key.
        /// </summary>
        private string? _lastErrorMessageKey;
        private object[]? _lastErrorMessageArgs;
        /// <summary>
        /// Same key-and-arguments pair for the offline status text.
        /// </summary>
        private string? _lastOfflineStatusMessageKey;
        private object[]? _lastOfflineStatusMessageArgs;

        /// <summary>
        /// Loaded once when the class is first used and shared by every instance.
        /// </summary>
        private static readonly Bitmap _eyeOpen =
            LoadBitmap("avares://Spine/Assets/Images/eye_open.png");

        private static readonly Bitmap _eyeClosed =
            LoadBitmap("avares://Spine/Assets/Images/eye_closed.png");

        private static readonly Bitmap _offlineImage =
            LoadBitmap("avares://Spine/Assets/Images/offline.png");

        /// <summary>
        /// Raised both after an online login completes and after a stored lease restores a session.
        /// </summary>
        public event Action? OnLoginSuccess;

        // =========================
        // Observable Properties
        // =========================

        [ObservableProperty]
        private string email;

        [ObservableProperty]
        private string password;

        [ObservableProperty]
        private bool isPasswordVisible;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string errorMessage;

        [ObservableProperty]
        private bool isCapsLockOn;

        /// <summary>
        /// Starts true; the real value comes from the first check in InitializeAsync or a later
        /// availability event.
        /// </summary>
        [ObservableProperty]
        private bool isInternetAvailable = true;

        [ObservableProperty]
        private string offlineStatusMessage = string.Empty;

        [ObservableProperty]
        private bool rememberEmail;

        // =========================
        // Constructor
        // =========================

        public LoginViewModel(
            IAuthService authService,
            IUserService userService,
            IProfileService profileService,
            ILeaseService leaseService,
            IHardwareIdService hardwareIdService,
            IOfflineLeaseStoreService offlineLeaseStoreService,
            IOfflineLeaseVerifier offlineLeaseVerifier,
            IProtectedTimeStateService protectedTimeStateService,
            ILocalizationService localizationService,
            IConnectivityService connectivityService,
            IAppSettingsService appSettingsService,
            IUrlOpenerService urlOpener
        )
        {
            _urlOpener = urlOpener;
            _authService = authService;
            _userService = userService;
            _profileService = profileService;
            _leaseService = leaseService;
            _hardwareIdService = hardwareIdService;
            _offlineLeaseStoreService = offlineLeaseStoreService;
            _offlineLeaseVerifier = offlineLeaseVerifier;
            _protectedTimeStateService = protectedTimeStateService;
            _localizationService = localizationService;
            _connectivityService = connectivityService;
            _appSettingsService = appSettingsService;
            // These subscriptions hold a reference to this instance until Dispose removes them.
            _localizationService.LanguageChanged += OnLanguageChanged;
            _connectivityService.InternetAvailabilityChanged += OnInternetAvailabilityChanged;

            // The value is already true, so no change is raised and OnIsInternetAvailableChanged
            // does not run; the status text is set directly instead.
            IsInternetAvailable = true;
            SetOfflineStatusByKey("Login_OfflineStatus_CheckingNetwork");

            // When remembering is on, the saved email prefills the field, and a missing saved
            // value becomes an empty string.
            RememberEmail = _appSettingsService.GetRememberEmail();
            if (RememberEmail)
            {
                Email = _appSettingsService.GetLastLoginEmail() ?? string.Empty;
            }
        }

        public async Task InitializeAsync()
        {
            // Only the first call does any work; the flag is set before the first await, so a
            // second call made while the check is pending also returns at once.
            if (_isInitialized)
                return;

            _isInitialized = true;

            var isAvailable = await _connectivityService.CheckNowAsync();
            // The property is set on the UI thread because its change hook updates bound text and
            // may start a restore.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsInternetAvailable = isAvailable;
            });
            // Set only after the property update, so the hook above does not start its own restore
            // during this first check; the explicit call below covers the offline case instead.
            _hasCompletedInitialConnectivityCheck = true;

            if (!isAvailable)
            {
                await TryRestoreOfflineLeaseAsync();
            }

        }

        public string EmailLabelText => _localizationService.GetString("Login_EmailLabel");
        public string EmailWatermarkText => _localizationService.GetString("Login_EmailWatermark");
        public string PasswordLabelText => _localizationService.GetString("Login_PasswordLabel");
        public string PasswordWatermarkText => _localizationService.GetString("Login_PasswordWatermark");
        public string LoginButtonText => _localizationService.GetString("Login_Button");
        public string CreateAccountText => _localizationService.GetString("Login_CreateAccount");
        public string ForgotPasswordText => _localizationService.GetString("Login_ForgotPassword");
        public string OfflineTitleText => _localizationService.GetString("Login_OfflineTitle");
        public string RetryOfflineCheckButtonText => _localizationService.GetString("Login_RetryOfflineCheck");
        public string RememberEmailText => _localizationService.GetString("Login_RememberEmail");

        /// <summary>
        /// '\0' leaves the text unmasked, while '*' masks each character.
        /// </summary>
        public char PasswordChar => IsPasswordVisible ? '\0' : '*';

        public Bitmap EyeIcon =>
            IsPasswordVisible ? _eyeOpen : _eyeClosed;

        public Bitmap OfflineImage => _offlineImage;

        public string CapsLockWarningText =>
            IsCapsLockOn
                ? _localizationService.GetString("Login_CapsLockWarning")
                : string.Empty;

        // =========================
        // Commands
        // =========================

        [RelayCommand]
        private void TogglePasswordVisibility()
        {
            IsPasswordVisible = !IsPasswordVisible;
            // PasswordChar, EyeIcon는 partial method에서 자동 알림됨
        }

        [RelayCommand]
        private async Task RetryOfflineCheck()
        {
            // If this flips the property from true to false, the change hook starts a restore and
            // the call below returns at once because the running flag is set. If the value was
            // already false, no change is raised and the call below does the work.
            var isAvailable = await _connectivityService.CheckNowAsync();
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsInternetAvailable = isAvailable;
            });

            if (!isAvailable)
            {
                await TryRestoreOfflineLeaseAsync();
            }
        }

        [RelayCommand]
        private async Task Login()
        {
            // Offline, an online login is refused with a localized message; the stored lease is
            // the offline path instead.
            if (!IsInternetAvailable)
            {
                SetErrorByKey("Login_Error_InternetRequired");
                return;
            }

            // Blocks a second login while one is pending; the flag is cleared in finally.
            if (IsLoading) return;
            ErrorMessage = null;
            _lastErrorMessageKey = null;
            _lastErrorMessageArgs = null;

            if (string.IsNullOrWhiteSpace(Email) ||
                string.IsNullOrWhiteSpace(Password))
            {
                SetErrorByKey("Login_Error_EmptyEmailPassword");
                return;
            }

            try
            {
                IsLoading = true;

                var result = await _authService.LoginAsync(Email, Password);

                // Failure text is chosen in order: a localization key with its arguments, then a
                // raw message stored without a key (so it is not re-translated), then a generic
                // key.
                if (!result.IsSuccess || result.Data == null)
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessageKey))
                    {
                        SetErrorByKey(result.ErrorMessageKey!, result.ErrorMessageArgs);
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        ErrorMessage = result.ErrorMessage;
                        _lastErrorMessageKey = null;
                        _lastErrorMessageArgs = null;
                        return;
                    }

                    SetErrorByKey("Login_Error_LoginFailed");
                    return;
                }

                // Login 응답 기반 세션 셋업
                var data = result.Data;
                // The session is built from the login response first; the token below is read back
                // from the user service, not from the response.
                _userService.SetLoginSession(data);

                // token 확정
                var token = _userService.AccessToken;

                // Profile 조회 → 보강
                if (!string.IsNullOrWhiteSpace(token))
                {
                    // A failed profile fetch is tolerated, and the session keeps only the login
                    // data.
                    var profileResult = await _profileService.GetProfileAsync(token);

                    if (profileResult.IsSuccess &&
                        profileResult.Data?.data != null)
                    {
                        _userService.ApplyProfile(profileResult.Data.data);
                    }

                    // Lease problems never fail the login, because TryIssueAndStoreLeaseAsync
                    // catches its own errors.
                    await TryIssueAndStoreLeaseAsync(token);
                }

                // Settings are written only on success; with remembering off, the last email is
                // cleared by storing null.
                _appSettingsService.SetRememberEmail(RememberEmail);
                _appSettingsService.SetLastLoginEmail(RememberEmail ? Email : null);
                // Inputs are cleared even when the email is remembered; the saved setting refills
                // it when a view model is next constructed.
                ResetInputs();
                OnLoginSuccess?.Invoke();
            }
            catch (Exception)
            {
                // Any exception from the login or profile calls ends in this generic error, and
                // IsLoading is reset in finally either way.
                SetErrorByKey("Login_Error_LoginException");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task GoToRegister()
        {
            // Clears the session and both offline stores before opening registration, so a new
            // account does not start with the previous account's lease or time state.
            ResetInputs();
            _userService.Logout();
            await _offlineLeaseStoreService.DeleteAsync();
            await _protectedTimeStateService.DeleteAsync();
            OpenUrl("https://portal.example/register");
        }


        [RelayCommand]
        private void GoToForgotPassword()
        {
            ResetInputs();
            // Only the inputs are reset; the session and stored lease are kept.
            OpenUrl("https://portal.example/forgot-password");
        }


        private async Task TryRestoreOfflineLeaseAsync()
        {
            // The flag is set before the first await, so an overlapping call returns without doing
            // anything, and finally always clears it.
            if (_isOfflineRestoreRunning)
                return;

            _isOfflineRestoreRunning = true;

            try
            {
                SetOfflineStatusByKey("Login_OfflineStatus_CheckingLease");

                // Each failed step writes a status key and stops; a session is restored only when
                // the lease passes both the verifier check against this machine's hardware id and
                // the protected-time check.
                var storedLease = await _offlineLeaseStoreService.LoadAsync();
                if (storedLease == null)
                {
                    SetOfflineStatusByKey("Login_OfflineStatus_LeaseNotFound");
                    return;
                }

                var hardwareId = _hardwareIdService.GetHardwareId();
                var verifyResult = _offlineLeaseVerifier.Verify(storedLease, hardwareId);

                // Failure text is chosen in the same order as in Login: a key with arguments, then
                // a raw reason, then a generic key.
                if (!verifyResult.IsValid || verifyResult.Payload == null)
                {
                    if (!string.IsNullOrWhiteSpace(verifyResult.FailReasonKey))
                    {
                        SetOfflineStatusByKey(verifyResult.FailReasonKey!, verifyResult.FailReasonArgs);
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(verifyResult.FailReason))
                    {
                        OfflineStatusMessage = verifyResult.FailReason;
                        _lastOfflineStatusMessageKey = null;
                        _lastOfflineStatusMessageArgs = null;
                        return;
                    }

                    SetOfflineStatusByKey("Login_OfflineStatus_LeaseVerifyFailed");
                    return;
                }


                // A failed check that carries no key of its own is reported with the time-rollback
                // key.
                var protectedTimeValidation =
                    await _protectedTimeStateService.ValidateAndTouchAsync(storedLease);

                if (!protectedTimeValidation.IsValid)
                {
                    if (!string.IsNullOrWhiteSpace(protectedTimeValidation.ErrorKey))
                    {
                        SetOfflineStatusByKey(protectedTimeValidation.ErrorKey!);
                        return;
                    }

                    SetOfflineStatusByKey("Login_OfflineStatus_TimeRollbackDetected");
                    return;
                }

                // The session is restored from the verified payload, not from the raw stored file.
                _userService.RestoreOfflineLeaseSession(verifyResult.Payload);
                SetOfflineStatusByKey("Login_OfflineStatus_AutoLoginSuccess");
                OnLoginSuccess?.Invoke();
            }
            catch (Exception)
            {
                // Exceptions from any step above, including OnLoginSuccess handlers, end in this
                // status.
                SetOfflineStatusByKey("Login_OfflineStatus_AutoLoginError");
            }
            finally
            {
                _isOfflineRestoreRunning = false;
            }
        }

        /// <summary>
        /// Fetches a public key and a lease bound to this machine's hardware id, verifies the lease
        /// locally, and saves it only if it belongs to the signed-in account. Any missing piece or
        /// exception returns silently.
        /// </summary>
        private async Task TryIssueAndStoreLeaseAsync(string accessToken)
        {
            try
            {
                var hardwareId = _hardwareIdService.GetHardwareId();

                // 다른 사용자 흔적 제거
                await _offlineLeaseStoreService.DeleteAsync();
                // Both stores are cleared before any network call, so every early return below
                // leaves the machine with no offline lease.
                await _protectedTimeStateService.DeleteAsync();

                var publicKeyResult = await _leaseService.GetLeasePublicKeyAsync();
                if (!publicKeyResult.IsSuccess ||
                    publicKeyResult.Data == null ||
                    string.IsNullOrWhiteSpace(publicKeyResult.Data.public_key))
                {
                    return;
                }

                var leaseResult = await _leaseService.IssueLeaseAsync(accessToken, hardwareId);
                if (!leaseResult.IsSuccess ||
                    leaseResult.Data == null ||
                    string.IsNullOrWhiteSpace(leaseResult.Data.payload) ||
                    string.IsNullOrWhiteSpace(leaseResult.Data.signature))
                {
                    return;
                }

                // Expiry times are converted to UTC and written in round-trip "O" format, or left
                // null when absent; the key's SHA-256 hex is stored next to the PEM.
                var storedLease = new StoredLeaseFile
                {
                    Payload = leaseResult.Data.payload,
                    Signature = leaseResult.Data.signature,
                    LeaseExpUtc = leaseResult.Data.lease_exp?.ToUniversalTime().ToString("O"),
                    LicenseExpUtc = leaseResult.Data.license_exp?.ToUniversalTime().ToString("O"),
                    PublicKeyPem = publicKeyResult.Data.public_key,
                    PublicKeySha256 = ComputeSha256Hex(publicKeyResult.Data.public_key),
                    SavedAtUtc = DateTime.UtcNow
                };

                // The same verifier that TryRestoreOfflineLeaseAsync uses checks the file before
                // it is written, so a lease that would fail offline restore is never saved.
                var verifyResult = _offlineLeaseVerifier.Verify(storedLease, hardwareId);
                if (!verifyResult.IsValid || verifyResult.Payload == null)
                {
                    // 저장 전 자체 검증 실패. 저장하지 않음
                    return;
                }

                // Either an equal user id or an email match is enough; emails that differ only in
                // letter case match even when the user id is unset.
                var uidMatches = _userService.UserId.HasValue &&
                                 _userService.UserId.Value == verifyResult.Payload.UserId;
                var emailMatches = !string.IsNullOrWhiteSpace(_userService.UserEmail) &&
                                   string.Equals(_userService.UserEmail,
                                       verifyResult.Payload.Email,
                                       StringComparison.OrdinalIgnoreCase);

                if (!uidMatches && !emailMatches)
                {
                    // payload가 현재 세션 계정과 다르면 저장하지 않음
                    return;
                }

                // The lease is saved first, then protected time is initialized for it, then the
                // payload is applied to the session; an exception partway leaves the earlier steps
                // done.
                await _offlineLeaseStoreService.SaveAsync(storedLease);
                await _protectedTimeStateService.InitializeForLeaseAsync(storedLease);
                _userService.ApplyLeasePayload(verifyResult.Payload);
            }
            catch (Exception)
            {
                // 로그인 성공은 유지하고 lease 저장 실패만 무시
            }
        }


        // =========================
        // Caps Lock
        // =========================

        public void SetCapsLockState(bool isOn)
        {
            // Called by the view with the key state; a change updates CapsLockWarningText through
            // OnIsCapsLockOnChanged.
            IsCapsLockOn = isOn;
        }

        private void OpenUrl(string url)
        {
            _urlOpener.Open(url);
        }

        /// <summary>
        /// Label properties are re-read from the localization service, while messages are
        /// re-formatted only when they came from a key.
        /// </summary>
        private void OnLanguageChanged()
        {
            OnPropertyChanged(nameof(EmailLabelText));
            OnPropertyChanged(nameof(EmailWatermarkText));
            OnPropertyChanged(nameof(PasswordLabelText));
            OnPropertyChanged(nameof(PasswordWatermarkText));
            OnPropertyChanged(nameof(LoginButtonText));
            OnPropertyChanged(nameof(CreateAccountText));
            OnPropertyChanged(nameof(ForgotPasswordText));
            OnPropertyChanged(nameof(OfflineTitleText));
            OnPropertyChanged(nameof(CapsLockWarningText));
            OnPropertyChanged(nameof(RetryOfflineCheckButtonText));
            OnPropertyChanged(nameof(RememberEmailText));

            if (!string.IsNullOrWhiteSpace(_lastErrorMessageKey))
            {
                ErrorMessage = FormatByKey(_lastErrorMessageKey, _lastErrorMessageArgs);
            }

            if (!string.IsNullOrWhiteSpace(_lastOfflineStatusMessageKey))
            {
                OfflineStatusMessage = FormatByKey(
                    _lastOfflineStatusMessageKey,
                    _lastOfflineStatusMessageArgs);
            }
        }

        /// <summary>
        /// Stores the key and arguments before formatting so OnLanguageChanged can re-render the
        /// same message; args may be null or empty.
        /// </summary>
        private void SetErrorByKey(string key, params object[] args)
        {
            _lastErrorMessageKey = key;
            _lastErrorMessageArgs = args;
            ErrorMessage = FormatByKey(key, args);
        }

        private void SetOfflineStatusByKey(string key, params object[] args)
        {
            _lastOfflineStatusMessageKey = key;
            _lastOfflineStatusMessageArgs = args;
            OfflineStatusMessage = FormatByKey(key, args);
        }

        /// <summary>
        /// With no arguments the plain string is returned; otherwise Format fills the arguments in.
        /// </summary>
        private string FormatByKey(string key, object[]? args)
        {
            if (args == null || args.Length == 0)
                return _localizationService.GetString(key);

            return _localizationService.Format(key, args);
        }

        private void OnInternetAvailabilityChanged(bool isAvailable)
        {
            // Post queues the update on the UI thread without waiting, so bound properties are
            // changed there and not on the thread that raised the event.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                IsInternetAvailable = isAvailable;
            });
        }

        /// <summary>
        /// Clears only input and error state; the offline status text and the remember flag stay as
        /// they are.
        /// </summary>
        private void ResetInputs()
        {
            Email = string.Empty;
            Password = string.Empty;
            ErrorMessage = null;
            _lastErrorMessageKey = null;
            _lastErrorMessageArgs = null;
            IsLoading = false;
            IsPasswordVisible = false;
            IsCapsLockOn = false;
        }

        partial void OnIsPasswordVisibleChanged(bool value)
        {
            OnPropertyChanged(nameof(PasswordChar));
            OnPropertyChanged(nameof(EyeIcon));
        }

        /// <summary>
        /// Runs only on an actual change. Going offline clears the error and loading state and,
        /// once InitializeAsync has finished its first check, starts a restore without awaiting it.
        /// Going online only updates the status text.
        /// </summary>
        partial void OnIsInternetAvailableChanged(bool value)
        {
            if (!value)
            {
                ErrorMessage = null;
                _lastErrorMessageKey = null;
                _lastErrorMessageArgs = null;
                IsLoading = false;

                if (_isInitialized && _hasCompletedInitialConnectivityCheck)
                {
                    _ = TryRestoreOfflineLeaseAsync();
                }
            }
            else
            {
                SetOfflineStatusByKey("Login_OfflineStatus_InternetConnected");
            }
        }

        partial void OnIsCapsLockOnChanged(bool value)
        {
            OnPropertyChanged(nameof(CapsLockWarningText));
        }

        /// <summary>
        /// Opens an embedded Avalonia asset by its avares URI; the stream is disposed after the
        /// Bitmap has read it.
        /// </summary>
        private static Bitmap LoadBitmap(string uriString)
        {
            using var stream =
                AssetLoader.Open(new Uri(uriString));

            return new Bitmap(stream);
        }

        /// <summary>
        /// Produces lowercase hex with two characters per byte, so a 32-byte digest gives 64
        /// characters; for example, byte 0x0A becomes "0a". Null input is hashed as an empty
        /// string.
        /// </summary>
        private static string ComputeSha256Hex(string raw)
        {
            var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw ?? string.Empty));
            var builder = new StringBuilder(hashBytes.Length * 2);
            foreach (var value in hashBytes)
            {
                builder.Append(value.ToString("x2"));
            }

            return builder.ToString();
        }

        public void Dispose()
        {
            // Removes the handlers added in the constructor so the services stop calling into this
            // instance and no longer hold a reference to it.
            _localizationService.LanguageChanged -= OnLanguageChanged;
            _connectivityService.InternetAvailabilityChanged -= OnInternetAvailabilityChanged;
        }
    }
}
