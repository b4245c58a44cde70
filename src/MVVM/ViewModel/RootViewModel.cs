/*
 * Drives top-level navigation between the login, register and main screens, resizing the window
 * for each, and reacts to session, licence, time-manipulation and connectivity events raised by
 * services. The main view model is created once on first need and reused, while a new login view
 * model is resolved on every return to login. Most exit paths run the same teardown in order:
 * disconnect devices, reset device runtime state, clear the offline popup flags, stop the
 * heartbeat, licence monitor and time guard, stop the refresh loop, then show login. While an
 * online JWT session has internet, a loop refreshes the main tabs every 30 seconds. A Linux udev
 * setup popup is also managed here.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Spine.MVVM.View;
using Spine.Service.Communication.Http;
using Spine.Service.Device;
using Spine.Service.Localization;
using Spine.Service.Offline;
using Spine.Service.User;
using Spine.Service.View;

namespace Spine.MVVM.ViewModel;

public partial class RootViewModel : ViewModelBase
{
    /// <summary>
    /// Used as a service locator to resolve the login, main and register view models and the
    /// optional window animation service.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IHeartbeatService _heartbeatService;
    private readonly ILicenseMonitorService _licenseMonitorService;
    private readonly IUserService _userService;
    private readonly IOfflineTimeGuardService _offlineTimeGuardService;
    private readonly IConnectivityService _connectivityService;
    private readonly ILinuxUdevSetupService _linuxUdevSetupService;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Null when no animation service is registered, in which case resizing falls back to setting
    /// WindowWidth and WindowHeight.
    /// </summary>
    private readonly IWindowAnimationService? _windowAnimationService;
    /// <summary>
    /// Each loop iteration waits this long before refreshing, so the first refresh comes 30 seconds
    /// after the loop starts, not immediately.
    /// </summary>
    private readonly TimeSpan _backgroundRefreshInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The login view model currently subscribed to OnLoginSuccess; replaced and disposed on each
    /// ShowLogin.
    /// </summary>
    private LoginViewModel? _currentLoginViewModel;
    /// <summary>
    /// Stays null until ShowMain or RefreshMainTabsAsync creates it; while null, both device
    /// cleanup helpers do nothing.
    /// </summary>
    private MainViewModel? _mainViewModel;
    /// <summary>
    /// Keeps overlapping reconnect events from running online recovery twice at once.
    /// </summary>
    private bool _isRecoveringAfterReconnect;
    /// <summary>
    /// Set before the awaits of an offline-lease reconnect, so events arriving during device
    /// disconnect cannot open the popup a second time.
    /// </summary>
    private bool _isHandlingOfflineReconnectPopup;
    /// <summary>
    /// Null or cancelled means no loop is running; StartBackgroundRefreshLoop relies on this to
    /// keep at most one loop.
    /// </summary>
    private CancellationTokenSource? _backgroundRefreshCts;
    private Task? _backgroundRefreshTask;

    [ObservableProperty]
    private ObservableObject? currentViewModel;

    /// <summary>
    /// Only written in the fallback path, when neither the main window nor the animation service
    /// can resize.
    /// </summary>
    [ObservableProperty]
    private double windowWidth;

    [ObservableProperty]
    private double windowHeight;

    [ObservableProperty]
    private bool isOfflineReconnectPopupOpen;

    /// <summary>
    /// Opened at construction if the udev service reports setup is required.
    /// </summary>
    [ObservableProperty]
    private bool isUdevSetupPopupOpen;

    [ObservableProperty]
    private bool hasUdevSetupFailed;

    [ObservableProperty]
    private bool isUdevSetupRunning;

    public AppUpdateViewModel AppUpdateVm { get; }

    public string UdevSetupTitleText => _localizationService.GetString("UdevSetup_Popup_Title");
    public string UdevSetupMessageText => _localizationService.GetString("UdevSetup_Popup_Message");
    public string UdevSetupInstallText => _localizationService.GetString("UdevSetup_Popup_Install");
    public string UdevSetupLaterText => _localizationService.GetString("UdevSetup_Popup_Later");
    public string UdevSetupFailedText => _localizationService.GetString("UdevSetup_Popup_Failed");

    /// <summary>
    /// Re-raised from OnCurrentViewModelChanged, since it derives from CurrentViewModel.
    /// </summary>
    public bool IsLoginOrRegister => CurrentViewModel is LoginViewModel || CurrentViewModel is RegisterViewModel;

    /// <summary>
    /// These two texts are literals, not looked up through the localization service like the udev
    /// texts.
    /// </summary>
    public string OfflineReconnectPopupMessageText => "인터넷 연결이 감지되었습니다.\n보안을 위해 다시 로그인해주세요.";
    public string OfflineReconnectConfirmText => "확인";

    public RootViewModel(
        IServiceProvider services,
        IHeartbeatService heartbeatService,
        ILicenseMonitorService licenseMonitorService,
        IUserService userService,
        IOfflineTimeGuardService offlineTimeGuardService,
        IConnectivityService connectivityService,
        AppUpdateViewModel appUpdateViewModel,
        ILinuxUdevSetupService linuxUdevSetupService,
        ILocalizationService localizationService)
    {
        _services = services;
        _heartbeatService = heartbeatService;
        _licenseMonitorService = licenseMonitorService;
        _userService = userService;
        _offlineTimeGuardService = offlineTimeGuardService;
        _connectivityService = connectivityService;
        _linuxUdevSetupService = linuxUdevSetupService;
        _localizationService = localizationService;
        AppUpdateVm = appUpdateViewModel;

        // Checked once at construction; later state changes do not reopen the popup.
        IsUdevSetupPopupOpen = _linuxUdevSetupService.IsSetupRequired();
        _windowAnimationService = _services.GetService(typeof(IWindowAnimationService)) as IWindowAnimationService;

        // The session, licence and time handlers post their work to the UI dispatcher; the
        // connectivity handler starts its async work without posting.
        _heartbeatService.SessionInvalidated += HandleSessionInvalidated;
        _licenseMonitorService.LicenseInvalidated += HandleLicenseInvalidated;
        _licenseMonitorService.LicenseRestored += HandleLicenseRestored;
        _offlineTimeGuardService.TimeManipulationDetected += HandleTimeManipulationDetected;
        _connectivityService.InternetAvailabilityChanged += HandleInternetAvailabilityChanged;

        // Routes the messenger path into the same handler as the heartbeat event, passing the
        // message's ErrorCode as the reason.
        WeakReferenceMessenger.Default.Register<SessionInvalidatedMessage>(this, (r, m) =>
        {
            HandleSessionInvalidated(m.ErrorCode);
        });

        // A constructor cannot await, so the initial login flow runs as a discarded task.
        _ = ShowLogin();
    }

    [RelayCommand]
    public async Task ShowLogin()
    {
        // On first launch both calls do nothing, because no main view model exists yet.
        await DisconnectAllDevicesIfMainExistsAsync();
        await ResetDeviceRuntimeStateIfMainExistsAsync();

        // Resize order of preference: the initialized main window's own animation, then the
        // animation service if it supports resizing, then plain bound properties.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow is MainWindow mainWindow &&
            mainWindow.IsInitialized)
        {
            await mainWindow.AnimateToSize(480, 640);
        }
        else if (_windowAnimationService?.IsWindowResizeSupported ?? false)
        {
            await _windowAnimationService.AnimateToSize(480, 640);
        }
        else
        {
            WindowWidth = 480;
            WindowHeight = 640;
        }

        // Repeats the teardown callers already perform, so ShowLogin also leaves services stopped
        // when invoked directly as a command or from the constructor.
        IsOfflineReconnectPopupOpen = false;
        _isHandlingOfflineReconnectPopup = false;
        _heartbeatService.Stop();
        _licenseMonitorService.Stop();
        _offlineTimeGuardService.Stop();
        StopBackgroundRefreshLoop();

        // Unsubscribe the previous login view model before resolving a new one, so a stale
        // instance cannot trigger a second login success, nor start an offline-lease restore of
        // its own (racing this one's on the protected time state) when the connection drops.
        if (_currentLoginViewModel != null)
            _currentLoginViewModel.OnLoginSuccess -= HandleLoginSuccess;
        _currentLoginViewModel?.Dispose();

        // The cast and null-forgiving operator assume LoginViewModel is registered.
        var loginViewModel = (LoginViewModel)_services.GetService(typeof(LoginViewModel))!;
        loginViewModel.OnLoginSuccess += HandleLoginSuccess;
        _currentLoginViewModel = loginViewModel;
        CurrentViewModel = loginViewModel;
        // Initialization runs after the view is assigned, so the login screen is already displayed
        // while it completes.
        await loginViewModel.InitializeAsync();
    }

    public async Task ShowMain()
    {
        // Removing before adding keeps exactly one LogoutRequested subscription.
        if (_mainViewModel == null)
        {
            _mainViewModel = (MainViewModel)_services.GetService(typeof(MainViewModel))!;
            _mainViewModel.LogoutRequested -= HandleLogoutRequested;
            _mainViewModel.LogoutRequested += HandleLogoutRequested;
        }

        // Runs on every entry, including when the main view model is reused from an earlier
        // session.
        _mainViewModel.ToHomeCommand.Execute(null);

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow is MainWindow mainWin)
        {
            // Content switches before the animation: narrow to 250×800, pause 70 ms, widen to
            // 1280×800, pause 80 ms. Unlike ShowLogin, no IsInitialized check is made here.
            CurrentViewModel = _mainViewModel;
            await mainWin.AnimateToSize(250, 800);
            await Task.Delay(70);
            await mainWin.AnimateToSize(1280, 800);
            await Task.Delay(80);
        }
        else if (_windowAnimationService?.IsWindowResizeSupported ?? false)
        {
            CurrentViewModel = _mainViewModel;
            await _windowAnimationService.AnimateToSize(250, 800);
            await Task.Delay(70);
            await _windowAnimationService.AnimateToSize(1280, 800);
            await Task.Delay(80);
        }
        else
        {
            CurrentViewModel = _mainViewModel;
            WindowWidth = 1280;
            WindowHeight = 800;
        }

        // Tabs are refreshed only after the resize animation finishes.
        await RefreshMainTabsAsync();

        // Stopping in the else branch ensures no loop from an earlier session survives into a
        // session that must not refresh.
        if (_userService.SessionMode == AuthSessionMode.OnlineJwt &&
            !string.IsNullOrWhiteSpace(_userService.AccessToken) &&
            _connectivityService.IsInternetAvailable)
        {
            StartBackgroundRefreshLoop();
        }
        else
        {
            StopBackgroundRefreshLoop();
        }
    }

    public void ShowRegister()
    {
        // Removing before adding prevents a doubled handler if the container returns the same
        // instance again.
        var registerViewModel = (RegisterViewModel)_services.GetService(typeof(RegisterViewModel))!;
        registerViewModel.OnBackToLogin -= HandleBackToLogin;
        registerViewModel.OnBackToLogin += HandleBackToLogin;
        CurrentViewModel = registerViewModel;
    }

    /// <summary>
    /// Async void because it is an event handler; exceptions after its first await are not returned
    /// to any caller.
    /// </summary>
    private async void HandleLoginSuccess()
    {
        // Unsubscribing first means a repeated raise from the same login view model cannot run
        // this twice.
        if (_currentLoginViewModel != null)
            _currentLoginViewModel.OnLoginSuccess -= HandleLoginSuccess;

        IsOfflineReconnectPopupOpen = false;
        _isHandlingOfflineReconnectPopup = false;

        // The heartbeat needs only an online JWT session with a token; the refresh loop
        // additionally needs internet right now.
        if (_userService.SessionMode == AuthSessionMode.OnlineJwt &&
            !string.IsNullOrWhiteSpace(_userService.AccessToken))
        {
            _heartbeatService.Start();
            if (_connectivityService.IsInternetAvailable)
                StartBackgroundRefreshLoop();
        }
        else
        {
            _heartbeatService.Stop();
            StopBackgroundRefreshLoop();
        }

        // The licence monitor runs for an online session only; Start stops it for any other.
        _licenseMonitorService.Start();
        // The offline time guard starts in every session mode.
        _offlineTimeGuardService.Start();
        await ShowMain();
        // The update check is not awaited and starts only after the main screen is shown.
        _ = AppUpdateVm.CheckForUpdateAsync();
    }

    /// <summary>
    /// Unlike the time-manipulation and popup-confirm paths, this one does not call
    /// _userService.Logout itself.
    /// </summary>
    private async void HandleLogoutRequested()
    {
        await DisconnectAllDevicesIfMainExistsAsync();
        await ResetDeviceRuntimeStateIfMainExistsAsync();
        IsOfflineReconnectPopupOpen = false;
        _isHandlingOfflineReconnectPopup = false;
        _heartbeatService.Stop();
        _licenseMonitorService.Stop();
        _offlineTimeGuardService.Stop();
        StopBackgroundRefreshLoop();
        await ShowLogin();
    }

    private async void HandleBackToLogin()
    {
        await ShowLogin();
    }

    /// <summary>
    /// The work runs later on the UI dispatcher, after this handler has already returned.
    /// </summary>
    private void HandleSessionInvalidated(string reason)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            await DisconnectAllDevicesIfMainExistsAsync();
            await ResetDeviceRuntimeStateIfMainExistsAsync();
            IsOfflineReconnectPopupOpen = false;
            _isHandlingOfflineReconnectPopup = false;
            _heartbeatService.Stop();
            _licenseMonitorService.Stop();
            _offlineTimeGuardService.Stop();
            StopBackgroundRefreshLoop();
            await ShowLogin();
        });
    }

    /// <summary>
    /// Before the first ShowMain there is no main view model, so the event has no effect.
    /// </summary>
    private void HandleLicenseInvalidated(string reason)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            if (_mainViewModel != null)
                await _mainViewModel.HandleLicenseInvalidatedAsync(reason);
        });
    }

    private void HandleLicenseRestored()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            if (_mainViewModel != null)
                await _mainViewModel.HandleLicenseRestoredAsync();
        });
    }

    /// <summary>
    /// Same teardown as session invalidation, plus an explicit user logout before returning to
    /// login.
    /// </summary>
    private void HandleTimeManipulationDetected()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            await DisconnectAllDevicesIfMainExistsAsync();
            await ResetDeviceRuntimeStateIfMainExistsAsync();
            IsOfflineReconnectPopupOpen = false;
            _isHandlingOfflineReconnectPopup = false;
            _heartbeatService.Stop();
            _licenseMonitorService.Stop();
            _offlineTimeGuardService.Stop();
            StopBackgroundRefreshLoop();
            _userService.Logout();
            await ShowLogin();
        });
    }

    private void HandleInternetAvailabilityChanged(bool isAvailable)
    {
        // The returned task is discarded, so exceptions from the async work are not observed here.
        _ = OnInternetAvailabilityChangedAsync(isAvailable);
    }

    private async Task OnInternetAvailabilityChangedAsync(bool isAvailable)
    {
        // Connectivity changes are ignored entirely while no user is logged in.
        if (!_userService.IsLoggedIn)
            return;

        // On loss, online services and the refresh loop stop and devices are disconnected, but the
        // time guard keeps running and the screen stays on main.
        if (!isAvailable)
        {
            _heartbeatService.Stop();
            _licenseMonitorService.Stop();
            StopBackgroundRefreshLoop();
            await DisconnectAllDevicesIfMainExistsAsync();
            await ResetDeviceRuntimeStateIfMainExistsAsync();
            return;
        }

        // An offline-lease session cannot resume online; it opens a popup whose confirmation logs
        // the user out.
        if (_userService.SessionMode == AuthSessionMode.OfflineLease)
        {
            if (_isHandlingOfflineReconnectPopup || IsOfflineReconnectPopupOpen)
                return;

            _isHandlingOfflineReconnectPopup = true;
            await DisconnectAllDevicesIfMainExistsAsync();
            await ResetDeviceRuntimeStateIfMainExistsAsync();
            IsOfflineReconnectPopupOpen = true;
            return;
        }

        // The finally block clears this flag even if the refresh throws.
        if (_isRecoveringAfterReconnect)
            return;

        _isRecoveringAfterReconnect = true;
        try
        {
            // Other session modes, or a missing token, leave services stopped after a reconnect.
            if (_userService.SessionMode == AuthSessionMode.OnlineJwt &&
                !string.IsNullOrWhiteSpace(_userService.AccessToken))
            {
                _heartbeatService.Start();
                _licenseMonitorService.Start();
                // If this throws, the exception lands in the discarded task and the refresh loop
                // is not restarted.
                await RefreshMainTabsAsync();
                StartBackgroundRefreshLoop();
            }
        }
        finally
        {
            _isRecoveringAfterReconnect = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmOfflineReconnectPopup()
    {
        await DisconnectAllDevicesIfMainExistsAsync();
        await ResetDeviceRuntimeStateIfMainExistsAsync();
        IsOfflineReconnectPopupOpen = false;
        _isHandlingOfflineReconnectPopup = false;
        _heartbeatService.Stop();
        _licenseMonitorService.Stop();
        _offlineTimeGuardService.Stop();
        StopBackgroundRefreshLoop();
        _userService.Logout();
        await ShowLogin();
    }

    [RelayCommand]
    private async Task InstallUdevRules()
    {
        // Prevents a second install while one is running; the failure flag is cleared so a retry
        // hides the previous failure.
        if (IsUdevSetupRunning)
            return;

        HasUdevSetupFailed = false;
        IsUdevSetupRunning = true;
        try
        {
            // True closes the popup; false keeps it open with the failure shown; an exception
            // still clears the running flag in finally.
            if (await _linuxUdevSetupService.InstallRulesAsync())
            {
                IsUdevSetupPopupOpen = false;
                return;
            }

            HasUdevSetupFailed = true;
        }
        finally
        {
            IsUdevSetupRunning = false;
        }
    }

    [RelayCommand]
    private void CloseUdevSetupPopup()
    {
        // Dismissal is not stored; a new RootViewModel shows the popup again if setup is still
        // required.
        IsUdevSetupPopupOpen = false;
    }

    /// <summary>
    /// May be the first to create the main view model, for example on an online reconnect, so it
    /// mirrors ShowMain's lazy creation.
    /// </summary>
    private async Task RefreshMainTabsAsync()
    {
        if (_mainViewModel == null)
        {
            _mainViewModel = (MainViewModel)_services.GetService(typeof(MainViewModel))!;
            _mainViewModel.LogoutRequested -= HandleLogoutRequested;
            _mainViewModel.LogoutRequested += HandleLogoutRequested;
        }

        await _mainViewModel.RefreshAllTabsAsync();
    }

    private async Task DisconnectAllDevicesIfMainExistsAsync()
    {
        if (_mainViewModel != null)
            await _mainViewModel.DisconnectAllDevicesAsync();
    }

    private async Task ResetDeviceRuntimeStateIfMainExistsAsync()
    {
        if (_mainViewModel != null)
            await _mainViewModel.ResetDeviceRuntimeStateAsync();
    }

    private void StartBackgroundRefreshLoop()
    {
        // Repeats the callers' preconditions so every call site is covered, and stops any running
        // loop when they fail.
        if (_userService.SessionMode != AuthSessionMode.OnlineJwt ||
            string.IsNullOrWhiteSpace(_userService.AccessToken) ||
            !_connectivityService.IsInternetAvailable)
        {
            StopBackgroundRefreshLoop();
            return;
        }

        // An existing, uncancelled source means a loop is already running.
        if (_backgroundRefreshCts != null && !_backgroundRefreshCts.IsCancellationRequested)
            return;

        _backgroundRefreshCts = new CancellationTokenSource();
        // The task is stored but never awaited; the loop exits once this source is cancelled.
        _backgroundRefreshTask = RunBackgroundRefreshLoopAsync(_backgroundRefreshCts.Token);
    }

    /// <summary>
    /// Setting the source to null lets a later start create a new loop; an in-flight refresh is not
    /// waited for.
    /// </summary>
    private void StopBackgroundRefreshLoop()
    {
        if (_backgroundRefreshCts != null)
        {
            try
            {
                // Cancel can throw if a registered callback throws; that is swallowed so disposal
                // and clearing still run.
                _backgroundRefreshCts.Cancel();
            }
            catch
            {
            }
            finally
            {
                _backgroundRefreshCts.Dispose();
                _backgroundRefreshCts = null;
            }
        }

        _backgroundRefreshTask = null;
    }

    private async Task RunBackgroundRefreshLoopAsync(CancellationToken cancellationToken)
    {
        // Delay first, then refresh; with a 30-second interval, refreshes land at about 30, 60 and
        // 90 seconds, plus each refresh's own duration.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_backgroundRefreshInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Cancellation can arrive after the delay completes but before this check.
            if (cancellationToken.IsCancellationRequested)
                break;

            // Session and connectivity are rechecked because they may have changed during the
            // delay.
            if (_userService.IsLoggedIn &&
                _userService.SessionMode == AuthSessionMode.OnlineJwt &&
                !string.IsNullOrWhiteSpace(_userService.AccessToken) &&
                _connectivityService.IsInternetAvailable)
            {
                try
                {
                    // Exceptions are swallowed so one failed refresh does not end the loop.
                    await RefreshMainTabsAsync();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    [RelayCommand]
    private void CloseApp()
    {
        // Has no effect outside the classic desktop lifetime or when no main window exists.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow?.Close();
    }

    partial void OnCurrentViewModelChanged(ObservableObject? value)
    {
        OnPropertyChanged(nameof(IsLoginOrRegister));
    }
}
