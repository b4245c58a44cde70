using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Spine.Common;
using Spine.Common.Enums;
using Spine.Service.Communication.Http;
using Spine.Service.Communication.Serial.Processing;
using Spine.Service.Device;
using Spine.Service.Localization;
using Spine.Service.Navigation;
using Spine.Service.User;
using Spine.Service.View.Device;
using Spine.Store;

namespace Spine.MVVM.ViewModel;

/// <summary>
/// Main screen: the sidebar tabs, the alert cards and the device teardown the root view model
/// runs on logout, lost internet and licence changes.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly IUserService _userService;
    private readonly IAuthService _authService;
    private readonly IGloveDeviceStateService _gloveDeviceStateService;
    private readonly GloveDeviceStore _gloveDeviceStore;
    private readonly ISerialDataProcessor _serialDataProcessor;
    private readonly IDeviceViewStateManager _deviceViewStateManager;
    private readonly INavigationService _navigationService;
    private readonly MainNavigationStore _navigationStore;
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// The card showing why the licence is invalid; null while it is valid.
    /// </summary>
    private DeviceAlertEntry? _licenseAlert;

    public event Action? LogoutRequested;

    public HomeViewModel HomeVm { get; }
    public DeviceViewModel DeviceVm { get; }
    public SettingViewModel SettingVm { get; }
    public DeveloperConsoleViewModel DeveloperConsoleVm { get; }
    public AppUpdateViewModel AppUpdateVm { get; }

    public ObservableCollection<DeviceAlertEntry> DeviceAlerts { get; } = new();

    public ViewType CurrentView => _navigationStore.CurrentView;
    public bool IsHomeSelected => CurrentView == ViewType.Home;
    public bool IsDeviceSelected => CurrentView == ViewType.Device;
    public bool IsSettingSelected => CurrentView == ViewType.Setting;
    public bool IsDeveloperConsoleSelected => CurrentView == ViewType.DeveloperConsole;

    /// <summary>
    /// The Developer console tab exists only in developer mode.
    /// </summary>
    public bool IsDeveloperConsoleVisible => SettingVm.IsDeveloperModeEnabled;

    public MainViewModel(
        IUserService userService,
        IAuthService authService,
        IGloveDeviceStateService gloveDeviceStateService,
        GloveDeviceStore gloveDeviceStore,
        ISerialDataProcessor serialDataProcessor,
        IDeviceViewStateManager deviceViewStateManager,
        IDeviceHealthMonitor deviceHealthMonitor,
        INavigationService navigationService,
        MainNavigationStore navigationStore,
        ILocalizationService localizationService,
        HomeViewModel homeVm,
        DeviceViewModel deviceVm,
        SettingViewModel settingVm,
        DeveloperConsoleViewModel developerConsoleVm,
        AppUpdateViewModel appUpdateVm)
    {
        _userService = userService;
        _authService = authService;
        _gloveDeviceStateService = gloveDeviceStateService;
        _gloveDeviceStore = gloveDeviceStore;
        _serialDataProcessor = serialDataProcessor;
        _deviceViewStateManager = deviceViewStateManager;
        _navigationService = navigationService;
        _navigationStore = navigationStore;
        _localizationService = localizationService;
        HomeVm = homeVm;
        DeviceVm = deviceVm;
        SettingVm = settingVm;
        DeveloperConsoleVm = developerConsoleVm;
        AppUpdateVm = appUpdateVm;

        _navigationStore.CurrentViewChanged += _ => OnPropertyChanged(string.Empty);
        SettingVm.PropertyChanged += OnSettingChanged;
        SettingVm.LogoutRequested += Logout;
        // Health events come from the serial reader thread.
        deviceHealthMonitor.GloveDeviceErrorFound += (port, _) => Dispatcher.UIThread.Post(() =>
        {
            // One card per port while it is shown.
            var message = _localizationService.Format("Main_Alert_DeviceError", PortNameFormatter.Format(port));
            if (DeviceAlerts.All(a => a.Message != message))
                AddAlert(message);
        });
        // Every session end signs the user out; the next session's monitor run reports the
        // licence afresh, so the block of this one ends with it.
        _userService.UserChanged += () => Dispatcher.UIThread.Post(() =>
        {
            if (!_userService.IsLoggedIn)
                LiftLicenseBlock();
        });
    }

    [RelayCommand]
    private void ToHome() => _navigationService.Navigate(ViewType.Home);

    [RelayCommand]
    private void ToDevice() => _navigationService.Navigate(ViewType.Device);

    [RelayCommand]
    private void ToSetting() => _navigationService.Navigate(ViewType.Setting);

    [RelayCommand]
    private void ToDeveloperConsole() => _navigationService.Navigate(ViewType.DeveloperConsole);

    [RelayCommand]
    private void Logout()
    {
        // The server is told without waiting: a failed call still ends the session here.
        if (_userService.SessionMode == AuthSessionMode.OnlineJwt && !string.IsNullOrWhiteSpace(_userService.AccessToken))
            _ = _authService.LogoutAsync(_userService.AccessToken);
        _userService.Logout();
        LogoutRequested?.Invoke();
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(SettingViewModel.IsDeveloperModeEnabled) or "" or null))
            return;

        OnPropertyChanged(nameof(IsDeveloperConsoleVisible));
        if (!IsDeveloperConsoleVisible && IsDeveloperConsoleSelected)
            ToHome();
    }

    // The root view model also calls these from timer threads; device and list changes run on
    // the UI thread.
    public Task RefreshAllTabsAsync() => Dispatcher.UIThread.InvokeAsync(async () =>
    {
        SettingVm.Refresh();
        await HomeVm.RefreshAsync(true);
    });

    public Task DisconnectAllDevicesAsync() => Dispatcher.UIThread.InvokeAsync(() =>
    {
        foreach (var device in _gloveDeviceStore.RecognizedDevices.Where(d => d.IsConnected).ToList())
            _gloveDeviceStateService.Disconnect(device);
    }).GetTask();

    public Task ResetDeviceRuntimeStateAsync() => Dispatcher.UIThread.InvokeAsync(() =>
    {
        _deviceViewStateManager.Clear();
        _gloveDeviceStore.ResetAllRuntimeStates();
        _serialDataProcessor.ClearAllState();
    }).GetTask();

    /// <summary>
    /// Disconnects every glove, shows the (already localized) reason and refuses connecting
    /// until the licence is restored.
    /// </summary>
    public async Task HandleLicenseInvalidatedAsync(string reason)
    {
        _gloveDeviceStateService.IsConnectBlocked = true;
        await DisconnectAllDevicesAsync();
        if (_licenseAlert != null)
            DeviceAlerts.Remove(_licenseAlert);
        _licenseAlert = AddAlert(reason);
    }

    public Task HandleLicenseRestoredAsync()
    {
        LiftLicenseBlock();
        return Task.CompletedTask;
    }

    private void LiftLicenseBlock()
    {
        _gloveDeviceStateService.IsConnectBlocked = false;
        if (_licenseAlert != null)
            DeviceAlerts.Remove(_licenseAlert);
        _licenseAlert = null;
    }

    private DeviceAlertEntry AddAlert(string message)
    {
        DeviceAlertEntry? entry = null;
        entry = new DeviceAlertEntry(message, () => DeviceAlerts.Remove(entry!));
        DeviceAlerts.Add(entry);
        return entry;
    }
}
