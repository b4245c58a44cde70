/*
 * Drives the device tab from the glove store. The store's list callback, posted to the UI thread,
 * fills the left and right cards, and its swap callback enables or disables the swap command.
 * Opening a card's feedback points the store at that glove and raises FeedbackOpened for the view;
 * closing raises FeedbackClosed. Mux and full restarts requested by the health monitor go to the
 * action service for the glove on the named port. Loading ends when the first list arrives after
 * the scan requested in the constructor.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Communication.Serial;
using Spine.Service.Device;
using Spine.Service.Localization;
using Spine.Store;

namespace Spine.MVVM.ViewModel
{
    /// <summary>
    /// Device tab: the left and right glove cards (or empty cards), swapping hands while no glove
    /// is connected, the feedback panel, and the restarts the health monitor asks for.
    /// </summary>
    public partial class DeviceViewModel : ViewModelBase
    {
        private readonly GloveDeviceStore _gloveDeviceStore;
        private readonly IGloveDeviceActionService _gloveDeviceActionService;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Holds the last value from the store's swap callback. It is false until that callback
        /// first runs, so swapping starts disabled.
        /// </summary>
        private bool _canSwapGloveRole;

        public GloveDeviceViewModel LeftGlove { get; }
        public GloveDeviceViewModel RightGlove { get; }

        /// <summary>Raised when the feedback panel opens for a glove; the view initialises its panel.</summary>
        public event Action<GloveDevice, HandSide>? FeedbackOpened;

        /// <summary>Raised when the feedback panel closes; the view clears its panel (all off).</summary>
        public event Action? FeedbackClosed;

        // Until the first port scan arrives.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDeviceListVisible))]
        private bool isLoading = true;

        /// <summary>
        /// Showing the feedback panel hides the device list through IsDeviceListVisible.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDeviceListVisible))]
        private bool isFeedbackVisible;

        [ObservableProperty]
        private bool isCalibrationDimVisible;

        /// <summary>
        /// Both connected flags are set only by RefreshGloves, based on whether the store has a
        /// glove for that hand.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsLeftGloveMissing))]
        private bool isLeftGloveConnected;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsRightGloveMissing))]
        private bool isRightGloveConnected;

        public bool IsLeftGloveMissing => !IsLeftGloveConnected;
        public bool IsRightGloveMissing => !IsRightGloveConnected;
        public bool IsDeviceListVisible => !IsLoading && !IsFeedbackVisible;

        /// <summary>
        /// These texts are looked up on every read; the language handler refreshes them by raising
        /// a change for all properties.
        /// </summary>
        public string DeviceTitle => _localizationService.GetString("Device_Title");
        public string SwapHandsText => _localizationService.GetString("Device_SwapHands");
        public string LoadingTitle => _localizationService.GetString("Device_Loading_Title");
        public string LoadingMessage => _localizationService.GetString("Device_Loading_Message");
        public string FeedbackTitle => _localizationService.GetString("Glove_Feedback_Title");
        public string FeedbackMessage => _localizationService.GetString("Device_Feedback_Message");
        public string FeedbackHint => _localizationService.GetString("Device_Feedback_Hint");

        public DeviceViewModel(
            IServiceProvider services,
            GloveDeviceStore gloveDeviceStore,
            IGloveDeviceActionService gloveDeviceActionService,
            IDeviceHealthMonitor deviceHealthMonitor,
            ISerialPortWatcher serialPortWatcher,
            ILocalizationService localizationService)
        {
            _gloveDeviceStore = gloveDeviceStore;
            _gloveDeviceActionService = gloveDeviceActionService;
            _localizationService = localizationService;

            // Each card is resolved and given its side before its feedback request is hooked up.
            LeftGlove = services.GetRequiredService<GloveDeviceViewModel>();
            LeftGlove.Initialize(HandSide.Left);
            LeftGlove.RequestOpenFeedback += OpenFeedback;
            RightGlove = services.GetRequiredService<GloveDeviceViewModel>();
            RightGlove.Initialize(HandSide.Right);
            RightGlove.RequestOpenFeedback += OpenFeedback;

            // The store has one slot for each callback; this view model is its consumer.
            _gloveDeviceStore.GloveDeviceListChanged = _ => Dispatcher.UIThread.Post(RefreshGloves);
            // The field is updated before NotifyCanExecuteChanged, so the command re-reads the new
            // value.
            _gloveDeviceStore.CanSwapGloveRoleChanged = canSwap => Dispatcher.UIThread.Post(() =>
            {
                _canSwapGloveRole = canSwap;
                SwapHandsCommand.NotifyCanExecuteChanged();
            });

            // Restart requests name a port. WithDevice finds that glove in the store and skips any
            // port it does not know.
            deviceHealthMonitor.MuxRestartRequested += port => WithDevice(port, _gloveDeviceActionService.SendMuxRestart);
            deviceHealthMonitor.RestartRequested += port => WithDevice(port, _gloveDeviceActionService.SendRestart);

            // An empty property name tells bindings that every property may have changed.
            _localizationService.LanguageChanged += () => Dispatcher.UIThread.Post(() => OnPropertyChanged(string.Empty));

            // The watcher has been scanning since the start; a fresh scan hands this tab the list.
            serialPortWatcher.TriggerImmediateScan();
        }

        private void RefreshGloves()
        {
            // A null device leaves that hand's card empty.
            LeftGlove.GloveDevice = _gloveDeviceStore.GetLeftHandDevice();
            RightGlove.GloveDevice = _gloveDeviceStore.GetRightHandDevice();
            IsLeftGloveConnected = LeftGlove.GloveDevice != null;
            IsRightGloveConnected = RightGlove.GloveDevice != null;
            IsLoading = false;
        }

        private bool CanSwapHands() => _canSwapGloveRole;

        [RelayCommand(CanExecute = nameof(CanSwapHands))]
        private void SwapHands()
        {
            _gloveDeviceStore.SwapGlove();
        }

        private void OpenFeedback(GloveDevice? device, HandSide side)
        {
            // A card without a glove opens nothing.
            if (device == null) return;
            // The store is pointed at the glove before the panel shows and FeedbackOpened fires.
            _gloveDeviceStore.SetFeedbackDevice(device);
            IsFeedbackVisible = true;
            FeedbackOpened?.Invoke(device, side);
        }

        public void CloseFeedback()
        {
            // A closed panel returns early, so closing twice raises FeedbackClosed only once.
            if (!IsFeedbackVisible) return;
            IsFeedbackVisible = false;
            FeedbackClosed?.Invoke();
        }

        private void WithDevice(string portName, Action<GloveDevice> action)
        {
            var device = _gloveDeviceStore.GetDeviceByPortName(portName);
            if (device != null) action(device);
        }
    }
}
