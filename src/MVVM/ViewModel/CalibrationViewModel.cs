/*
 * Runs a step-by-step hand calibration wizard for one hand side by mirroring the hand service's
 * calibration state into bindable UI state. Start resets the service to Idle, turns capture off
 * and starts a 50 ms poll timer. OnPollTick reads the service's step, phase, reason and progress
 * and maps them onto CurrentStep and UiPhase. The commands move the service to a step or toggle
 * capture, and all display properties are recomputed from CurrentStep, UiPhase, Reason and
 * ProgressCurrent through the declared change notifications. When the session is done, Next saves
 * through the JSON service and raises RequestClose, and Stop halts polling and turns capture off.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Spine.Common.Enums;
using Spine.MVVM.Model.Calibration;
using Spine.Service.Calibration;
using Spine.Service.Diagnostics;
using Spine.Service.HandSDK;
using Spine.Service.Localization;

namespace Spine.MVVM.ViewModel;

public partial class CalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Progress scale during a capture step, so ProgressCurrent reads as a percent out of 100.
    /// </summary>
    private const int CaptureProgressFull = 100;
    /// <summary>
    /// Order used by the step indicator and by PrevVisualStep, which steps back by position in this
    /// array rather than by enum value; with 8 entries StepProgressMax is 7.
    /// </summary>
    private static readonly CalibrationStep[] VisualOrder =
    [
        CalibrationStep.Idle,
        CalibrationStep.Flat,
        CalibrationStep.Fist,
        CalibrationStep.PinchIndex,
        CalibrationStep.PinchMiddle,
        CalibrationStep.PinchRing,
        CalibrationStep.PinchPinky,
        CalibrationStep.Done,
    ];

    private readonly IHandSdkService _hand;
    private readonly ICalibrationJsonService _json;
    private readonly ILocalizationService _loc;
    private readonly ILogManager _log;
    /// <summary>
    /// Created by StartPollTimer and set back to null by StopPollTimer, so it is non-null only
    /// while polling.
    /// </summary>
    private DispatcherTimer? _pollTimer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderText), nameof(DemoAssetPath))]
    private HandSide targetSide = HandSide.Left;

    /// <summary>
    /// Local mirror of the service's step; each change re-announces every text, asset and progress
    /// property that depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(StepTitle), nameof(StepDescription), nameof(DemoAssetPath),
        nameof(StepIndexText), nameof(IsCaptureStep), nameof(HelperText),
        nameof(ProgressTotal), nameof(ProgressRatio), nameof(ProgressCountText),
        nameof(StepProgressValue))]
    private CalibrationStep currentStep = CalibrationStep.Idle;

    /// <summary>
    /// UI state machine; the commands set it directly and OnPollTick sets it from the service's
    /// phase.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsIdle), nameof(IsDone), nameof(IsMainPanelVisible),
        nameof(IsProcessing), nameof(IsStartButtonVisible), nameof(IsProgressChipVisible),
        nameof(ActionButtonText), nameof(HelperText),
        nameof(NextBtnText), nameof(IsNextEnabled), nameof(IsPreviousEnabled))]
    private CalibUiPhase uiPhase = CalibUiPhase.Idle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HelperText))]
    private CalibReason reason = CalibReason.None;

    /// <summary>
    /// Raw progress copied from the service on each poll tick, read against ProgressTotal.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressRatio), nameof(ProgressCountText))]
    private int progressCurrent;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>
    /// Leaves all four services unset, so members that call them cannot be used on an instance
    /// built this way.
    /// </summary>
    public CalibrationViewModel() { }

    public CalibrationViewModel(
        IHandSdkService hand, ICalibrationJsonService json,
        ILocalizationService loc, ILogManager log)
    {
        _hand = hand;
        _json = json;
        _loc = loc;
        _log = log;
        // Lets localized texts be re-announced when the language changes; see OnLanguageChanged.
        _loc.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// The service is moved to Idle with capture off before local state is reset, so the first poll
    /// tick sees service and view model agreeing.
    /// </summary>
    public void Start(HandSide side)
    {
        TargetSide = side;
        _hand.CalibGoToStep(side, CalibrationStep.Idle);
        _hand.CalibCapture(side, false);
        CurrentStep = CalibrationStep.Idle;
        UiPhase = CalibUiPhase.Idle;
        Reason = CalibReason.None;
        ProgressCurrent = 0;
        StartPollTimer();
    }

    /// <summary>
    /// Turning capture off after stopping the timer leaves the service idle with no further
    /// polling.
    /// </summary>
    public void Stop()
    {
        StopPollTimer();
        _hand.CalibCapture(TargetSide, false);
    }

    public event Action? RequestClose;

    /// <summary>
    /// Example: on Fist with ProgressCurrent 37, this is 37 / 100 = 0.37; on Idle or Done the total
    /// is 1.
    /// </summary>
    public double ProgressRatio => ProgressTotal > 0 ? (double)ProgressCurrent / ProgressTotal : 0.0;

    public int ProgressTotal => IsCaptureStep ? CaptureProgressFull : 1;

    // ---------- 表示制御 ----------

    public bool IsIdle => UiPhase == CalibUiPhase.Idle;
    public bool IsDone => UiPhase == CalibUiPhase.SessionDone;
    /// <summary>
    /// Only the pose steps capture, and Idle and Done are excluded.
    /// </summary>
    public bool IsCaptureStep => CurrentStep != CalibrationStep.Idle
                              && CurrentStep != CalibrationStep.Done;
    public bool IsMainPanelVisible => !IsIdle;
    public bool IsActionVisible => IsCaptureStep;
    public bool IsProcessing => UiPhase == CalibUiPhase.Processing;

    /// <summary>
    /// These are the phases in which starting or retaking a capture is allowed, matching the cases
    /// StartCapture acts on.
    /// </summary>
    public bool IsStartButtonVisible => UiPhase is CalibUiPhase.Ready
                                                or CalibUiPhase.Failed
                                                or CalibUiPhase.StepDone
                                                or CalibUiPhase.SessionDone;
    public bool IsProgressChipVisible => UiPhase == CalibUiPhase.Capturing;

    // ---------- テキスト ----------

    public string ActionButtonText => UiPhase == CalibUiPhase.Ready
        ? _loc.GetString("Calibration_Btn_Start")
        : _loc.GetString("Calibration_Btn_Retry");

    /// <summary>
    /// The fallback covers Idle, Ready and SessionDone and builds its key from the step name, e.g.
    /// Calibration_Step_Flat_StartHelp.
    /// </summary>
    public string HelperText => UiPhase switch
    {
        CalibUiPhase.Capturing => _loc.GetString("Calibration_Help_Capturing"),
        CalibUiPhase.Processing => _loc.GetString("Calibration_Processing"),
        CalibUiPhase.Failed => ReasonText,
        CalibUiPhase.StepDone => _loc.GetString("Calibration_Help_Done"),
        _ => _loc.GetString($"Calibration_Step_{CurrentStep}_StartHelp"),
    };

    public string ReasonText => Reason != CalibReason.None
        ? _loc.GetString($"Calibration_Reason_{Reason}")
        : string.Empty;

    public string ProgressCountText
    {
        get
        {
            // Example: 37 out of 100 gives "37%". On a non-capture step the total is 1, so a
            // progress of 1 shows "100%".
            int percent = ProgressTotal > 0 ? (int)Math.Round(100.0 * ProgressCurrent / ProgressTotal) : 0;
            return $"{percent}%";
        }
    }

    public bool IsNextEnabled => UiPhase is CalibUiPhase.StepDone or CalibUiPhase.SessionDone;

    /// <summary>
    /// IndexOf returns -1 for a step not in VisualOrder, and Max clamps that to 0.
    /// </summary>
    public int StepProgressValue => Math.Max(0, Array.IndexOf(VisualOrder, CurrentStep));

    public int StepProgressMax => VisualOrder.Length - 1;

    public string PoseExampleLabel => _loc.GetString("Calibration_PoseExample");

    public string ProcessingText => _loc.GetString("Calibration_Processing");

    public string StartCalibrationText => _loc.GetString("Calibration_Btn_StartCalibration");

    public string IntroTitle => _loc.GetString("Calibration_Intro_Title");

    public string IntroSubtitle => _loc.GetString("Calibration_Intro_Subtitle");

    /// <summary>
    /// The fractions match each step's position in VisualOrder, with 7 as its last index.
    /// </summary>
    public string StepIndexText => CurrentStep switch
    {
        CalibrationStep.Idle => "0/7",
        CalibrationStep.Flat => "1/7",
        CalibrationStep.Fist => "2/7",
        CalibrationStep.PinchIndex => "3/7",
        CalibrationStep.PinchMiddle => "4/7",
        CalibrationStep.PinchRing => "5/7",
        CalibrationStep.PinchPinky => "6/7",
        CalibrationStep.Done => "7/7",
        _ => string.Empty,
    };

    public string StepTitle => _loc.GetString($"Calibration_Step_{CurrentStep}_Title");
    public string StepDescription => _loc.GetString($"Calibration_Step_{CurrentStep}_Description");

    public string DemoAssetPath
    {
        get
        {
            // Left-hand demos use a subfolder, and any other side uses the base folder; Idle and
            // Done have no demo and yield an empty string.
            string basePath = TargetSide == HandSide.Left
                ? "avares://Spine/Assets/Calibration/left"
                : "avares://Spine/Assets/Calibration";
            return CurrentStep switch
            {
                CalibrationStep.Flat => $"{basePath}/step_01_flat.gif",
                CalibrationStep.Fist => $"{basePath}/step_03_fist.gif",
                CalibrationStep.PinchIndex => $"{basePath}/step_04_pinch_index.gif",
                CalibrationStep.PinchMiddle => $"{basePath}/step_05_pinch_middle.gif",
                CalibrationStep.PinchRing => $"{basePath}/step_06_pinch_ring.gif",
                CalibrationStep.PinchPinky => $"{basePath}/step_07_pinch_pinky.gif",
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// The localized title is a format string that receives the side's enum name as its first
    /// argument.
    /// </summary>
    public string HeaderText => string.Format(_loc.GetString("Calibration_Title"), TargetSide);
    public string ResetBtnText => _loc.GetString("Calibration_Btn_Reset");
    public string PreviousBtnText => _loc.GetString("Calibration_Btn_Previous");
    /// <summary>
    /// Stepping back is blocked on the intro screen and while the service is processing, the same
    /// condition Previous checks.
    /// </summary>
    public bool IsPreviousEnabled => !IsIdle && !IsProcessing;
    public string NextBtnText => IsDone
        ? _loc.GetString("Calibration_Btn_SaveAndClose")
        : _loc.GetString("Calibration_Btn_Next");
    public string DoneTitle => _loc.GetString("Calibration_Done_Title");
    public string DoneSubtitle => _loc.GetString("Calibration_Done_Subtitle");

    /// <summary>
    /// Only localized properties are re-raised; StepIndexText and the progress values do not depend
    /// on language.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(ResetBtnText));
        OnPropertyChanged(nameof(PreviousBtnText));
        OnPropertyChanged(nameof(NextBtnText));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(StepDescription));
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(HelperText));
        OnPropertyChanged(nameof(PoseExampleLabel));
        OnPropertyChanged(nameof(ProcessingText));
        OnPropertyChanged(nameof(StartCalibrationText));
        OnPropertyChanged(nameof(IntroTitle));
        OnPropertyChanged(nameof(IntroSubtitle));
        OnPropertyChanged(nameof(DoneTitle));
        OnPropertyChanged(nameof(DoneSubtitle));
    }

    // ---------- 撮影 ----------

    [RelayCommand]
    private void StartCapture()
    {
        switch (UiPhase)
        {
            case CalibUiPhase.StepDone:
            case CalibUiPhase.SessionDone:
                // In StepDone the step just finished is retaken. In SessionDone CurrentStep is
                // Done, so the retake targets the previous visual step, e.g. Done gives
                // PinchPinky.
                var target = UiPhase == CalibUiPhase.StepDone
                    ? CurrentStep
                    : PrevVisualStep(CurrentStep);
                if (target == CalibrationStep.Idle) return;
                // If the service refuses the step change, the view model stays as it was.
                if (!_hand.CalibGoToStep(TargetSide, target)) return;
                CurrentStep = target;
                Reason = CalibReason.None;
                ProgressCurrent = 0;
                // Capture is switched on only after Reason and progress are cleared, so the next
                // poll starts from a fresh state.
                _hand.CalibCapture(TargetSide, true);
                UiPhase = CalibUiPhase.Capturing;
                break;

            // The service is already on the current step here, so a retry after a failure only
            // needs capture switched back on.
            case CalibUiPhase.Ready:
            case CalibUiPhase.Failed:
                _hand.CalibCapture(TargetSide, true);
                UiPhase = CalibUiPhase.Capturing;
                break;
            // Repeated presses during capture or processing are ignored.
            case CalibUiPhase.Capturing:
            case CalibUiPhase.Processing:
                break;
        }
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        switch (UiPhase)
        {
            case CalibUiPhase.Idle:
                // The wizard leaves the intro screen only if the service accepts the move to Flat.
                if (!_hand.CalibGoToStep(TargetSide, CalibrationStep.Flat)) return;
                CurrentStep = CalibrationStep.Flat;
                UiPhase = CalibUiPhase.Ready;
                break;
            case CalibUiPhase.StepDone:
                // The service has already advanced, since the poll saw its step pass CurrentStep,
                // so the new step is read back instead of being incremented locally.
                CurrentStep = _hand.CalibStep(TargetSide);
                UiPhase = CurrentStep == CalibrationStep.Done
                    ? CalibUiPhase.SessionDone
                    : CalibUiPhase.Ready;
                ProgressCurrent = 0;
                break;
            case CalibUiPhase.SessionDone:
                // The dialog is asked to close only after the save has completed.
                await _json.SaveAsync(TargetSide);
                RequestClose?.Invoke();
                break;
        }
    }

    [RelayCommand]
    private void Previous()
    {
        if (IsProcessing) return;
        _hand.CalibCapture(TargetSide, false);
        // Example: from Flat the previous step is Idle, so the UI returns to the intro; from Fist
        // it goes to Flat in Ready.
        var prev = PrevVisualStep(CurrentStep);
        if (!_hand.CalibGoToStep(TargetSide, prev)) return;
        CurrentStep = prev;
        UiPhase = prev == CalibrationStep.Idle ? CalibUiPhase.Idle : CalibUiPhase.Ready;
        Reason = CalibReason.None;
        ProgressCurrent = 0;
    }

    [RelayCommand]
    private void Reset()
    {
        // Same reset as Start, but it keeps TargetSide and leaves the poll timer running.
        _hand.CalibGoToStep(TargetSide, CalibrationStep.Idle);
        _hand.CalibCapture(TargetSide, false);
        CurrentStep = CalibrationStep.Idle;
        UiPhase = CalibUiPhase.Idle;
        Reason = CalibReason.None;
        ProgressCurrent = 0;
    }

    private void StartPollTimer()
    {
        // Stopping first keeps a second Start from leaving two timers ticking.
        StopPollTimer();
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _pollTimer.Tick += OnPollTick;
        _pollTimer.Start();
    }

    private void StopPollTimer()
    {
        if (_pollTimer is not null)
        {
            _pollTimer.Stop();
            _pollTimer.Tick -= OnPollTick;
            _pollTimer = null;
        }
    }

    private void OnPollTick(object? sender, EventArgs e)
    {
        // These phases are left only through commands, so polling must not overwrite them while
        // the user decides.
        if (UiPhase == CalibUiPhase.Idle
            || UiPhase == CalibUiPhase.StepDone
            || UiPhase == CalibUiPhase.SessionDone) return;

        var step = _hand.CalibStep(TargetSide);
        var phase = _hand.CalibPhase(TargetSide);
        // Reason and progress are refreshed on every active tick, before any branch.
        Reason = _hand.CalibReason(TargetSide);
        ProgressCurrent = _hand.CalibProgress(TargetSide);

        // 完了終端: step が Done へ進んだ時点で完了状態へ移る
        if (step == CalibrationStep.Done)
        {
            // While the service is still processing on Done, polling continues. The tick after
            // processing ends sets SessionDone, and polling then stops changing state.
            CurrentStep = CalibrationStep.Done;
            UiPhase = phase == CalibPhase.Processing
                ? CalibUiPhase.Processing
                : CalibUiPhase.SessionDone;
            return;
        }

        // Processing takes priority over the step comparison, so a step change that shows up
        // mid-processing is not treated as StepDone yet.
        if (phase == CalibPhase.Processing)
        {
            UiPhase = CalibUiPhase.Processing;
            return;
        }

        // Compares enum values. CurrentStep is left on the finished step so that NextAsync can
        // read the new step from the service.
        if (step > CurrentStep)
        {
            UiPhase = CalibUiPhase.StepDone;
            return;
        }

        // Otherwise the service's step is adopted and its phase mapped; any phase other than
        // Capturing or Failed shows as Ready.
        CurrentStep = step;
        UiPhase = phase switch
        {
            CalibPhase.Capturing => CalibUiPhase.Capturing,
            CalibPhase.Failed => CalibUiPhase.Failed,
            _ => CalibUiPhase.Ready,
        };
    }

    /// <summary>
    /// Example: PinchIndex is at index 3 and gives Fist. Idle at 0, or a step missing from the
    /// array at -1, gives Idle.
    /// </summary>
    private static CalibrationStep PrevVisualStep(CalibrationStep step)
    {
        int idx = Array.IndexOf(VisualOrder, step);
        return idx <= 0 ? CalibrationStep.Idle : VisualOrder[idx - 1];
    }
}
