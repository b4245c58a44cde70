/*
 * Drives a two-hand view from one UI-thread timer. In live mode each tick reads each side's
 * connection from the device store, takes world transforms and local rotations from the hand
 * library, and, while recording, appends one frame stamped by the stopwatch. In playback mode the
 * same tick moves through frames read from a CSV file. Both paths fill two HandState objects (link
 * names, joint definitions, node lookup, world matrices, finger rotations and curls), which the
 * view reads through JointDefs, World, FingerCurls and PoseScores. The one stopwatch counts
 * recording time from StartRecording and play time from the last RebaseClock. Nothing updates
 * until Start is called, and each shown frame raises FrameUpdated.
 */
using System.Diagnostics;
using System.Numerics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Spine.Common.Enums;
using Spine.MVVM.Model.HandVisualization;
using Spine.MVVM.Model.Recording;
using Spine.Service.Diagnostics;
using Spine.Service.HandSDK;
using Spine.Service.HandVisualization;
using Spine.Service.HandVisualization.Pose;
using Spine.Service.Localization;
using Spine.Service.Recording;
using Spine.Store;

namespace Spine.MVVM.ViewModel;

/// <summary>
/// Live two-hand view over the hand library, recording to CSV and playback of such a CSV.
/// The toolbar modes (idle, recording, playback) are exclusive.
/// </summary>
public partial class HandVisualizationViewModel : ViewModelBase
{
    /// <summary>
    /// About 62 ticks per second (1000 / 16 = 62.5); since one row is recorded per tick, this also
    /// sets the spacing of recorded timestamps.
    /// </summary>
    private const int TickMs = 16;

    private readonly IHandSdkService _hand;
    private readonly GloveDeviceStore _store;
    private readonly ILocalizationService _loc;
    private readonly ILogManager _log;
    private DispatcherTimer? _timer;

    private readonly HandState _left = new(HandSide.Left);
    private readonly HandState _right = new(HandSide.Right);

    /// <summary>
    /// Cleared on start, after a successful export and on discard; left in place when the export
    /// throws.
    /// </summary>
    private readonly List<RecordedFrame> _recorded = [];
    // Recording clock while recording; playback clock (since play was pressed) in playback.
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// OpenPlaybackAsync rejects an empty read and sets this before entering playback mode, so it
    /// is never empty while IsPlaybackMode is true; FrameAt and PlaybackMs expect timestamps that
    /// rise with the index.
    /// </summary>
    private List<RecordedFrame> _playback = [];
    /// <summary>
    /// Timestamp of the frame on screen at the last rebase; AdvancePlayback adds the stopwatch's
    /// elapsed time to it to find the frame due now.
    /// </summary>
    private long _playBaseMs;

    /// <summary>Set by the view: (title, filters "Name|*.ext", suggested name) -> path or null.</summary>
    public Func<string, string[], string, Task<string?>>? ShowSavePicker { get; set; }
    /// <summary>Set by the view: (title, filters) -> path or null.</summary>
    public Func<string, string[], Task<string?>>? ShowOpenPicker { get; set; }
    /// <summary>Set by the view: opens the calibration window for a hand.</summary>
    public Func<HandSide, Task>? OpenCalibration { get; set; }

    /// <summary>Raised after each shown frame (live tick, playback tick, step or seek).</summary>
    public event Action? FrameUpdated;
    /// <summary>Raised when a hand's joint definitions are (re)built from the library's links.</summary>
    public event Action<HandSide>? JointDefsChanged;

    /// <summary>
    /// Written on every live tick; the generated setter raises notifications only when the value
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LeftHandStatusText), nameof(IsAnyHandConnected), nameof(CanStartRecording), nameof(IsValuePanelVisible))]
    private bool isLeftConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RightHandStatusText), nameof(IsAnyHandConnected), nameof(CanStartRecording), nameof(IsValuePanelVisible))]
    private bool isRightConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdleMode), nameof(CanStartRecording))]
    private bool isRecording;

    /// <summary>
    /// Also notifies IsAnyHandConnected, because playback shows both hands with no glove attached.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdleMode), nameof(CanStartRecording), nameof(IsAnyHandConnected), nameof(IsValuePanelVisible))]
    private bool isPlaybackMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayPauseIcon))]
    private bool isPlaying;

    [ObservableProperty]
    private bool isSkinnedFbxEnabled;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private string recordingTimeText = FormatTime(0);

    [ObservableProperty]
    private string playbackFileName = string.Empty;

    /// <summary>
    /// Index into _playback of the frame on screen; only ShowFrame and ClosePlayback set it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlaybackProgress), nameof(PlaybackCurrentTimeText), nameof(PlaybackInfoText))]
    private int playbackIndex;

    [ObservableProperty]
    private bool isPopupVisible;

    public HandVisualizationViewModel(
        IHandSdkService hand, GloveDeviceStore store, ILocalizationService loc, ILogManager log)
    {
        _hand = hand;
        _store = store;
        _loc = loc;
        _log = log;
        // LanguageChanged may fire on any thread; an empty name re-reads every binding.
        _loc.LanguageChanged += () => Dispatcher.UIThread.Post(() => OnPropertyChanged(string.Empty));
    }

    // ---------- modes ----------

    public bool IsInternalBuild => false;
    public bool IsIdleMode => !IsRecording && !IsPlaybackMode;
    /// <summary>
    /// Re-evaluated as ticks update the connection flags, so the button enables once a glove
    /// connects.
    /// </summary>
    public bool CanStartRecording => IsIdleMode && (IsLeftConnected || IsRightConnected);
    /// <summary>Hides the waiting panel; a playback shows both hands without gloves.</summary>
    public bool IsAnyHandConnected => IsPlaybackMode || IsLeftConnected || IsRightConnected;
    public bool IsValuePanelVisible => IsAnyHandConnected;

    public int PlaybackFrameCount => _playback.Count;
    /// <summary>
    /// Seek-bar fraction index / (count - 1); for example, frame index 50 of 101 frames gives 0.5.
    /// With fewer than two frames it returns 0 instead of dividing by zero.
    /// </summary>
    public double PlaybackProgress => _playback.Count > 1 ? (double)PlaybackIndex / (_playback.Count - 1) : 0;
    public string PlaybackCurrentTimeText => FormatTime(PlaybackMs(PlaybackIndex));
    /// <summary>
    /// Offset of the last frame from the first; with no frames, PlaybackMs(-1) gives 0.
    /// </summary>
    public string PlaybackTotalTimeText => FormatTime(PlaybackMs(_playback.Count - 1));
    /// <summary>
    /// Shows a 1-based frame number.
    /// </summary>
    public string PlaybackInfoText => _playback.Count == 0 ? string.Empty
        : _loc.Format("HandViz_FrameInfo", PlaybackIndex + 1, _playback.Count);
    public string PlayPauseIcon => IsPlaying ? "❚❚" : "▶";

    // ---------- texts ----------

    public string LeftHandText => _loc.GetString("HandViz_Left");
    public string RightHandText => _loc.GetString("HandViz_Right");
    public string BothHandsText => _loc.GetString("HandViz_Both");
    public string CommonCancelText => _loc.GetString("HandViz_Cancel");
    public string FbxHandSelectPromptText => _loc.GetString("HandViz_FbxHandPrompt");
    public string FbxEngineSelectPromptText => _loc.GetString("HandViz_FbxEnginePrompt");
    public string LeftHandStatusText => StatusText(IsLeftConnected, LeftHandText);
    public string RightHandStatusText => StatusText(IsRightConnected, RightHandText);
    public string LeftDisconnectedText => StatusText(false, LeftHandText);
    public string RightDisconnectedText => StatusText(false, RightHandText);
    public string WaitingMessage => _loc.GetString("HandViz_Waiting");
    public string CalibrateButtonText => _loc.GetString("HandViz_OpenCalibration");
    public string LoadRecordingButtonText => _loc.GetString("HandViz_LoadRecording");
    public string RecordButtonText => _loc.GetString("HandViz_Record");
    public string StopRecordingButtonText => _loc.GetString("HandViz_StopRecording");
    public string OpenPlaybackFileButtonText => _loc.GetString("HandViz_OpenFile");
    public string ClosePlaybackButtonText => _loc.GetString("HandViz_ClosePlayback");
    public string StepBackwardText => _loc.GetString("HandViz_StepBackward");
    public string StepForwardText => _loc.GetString("HandViz_StepForward");
    public string FingerHeaderText => _loc.GetString("HandViz_FingerHeader");
    public string PoseHeaderText => _loc.GetString("HandViz_PoseHeader");
    public string PopupMessage => _loc.GetString("HandViz_DiscardPrompt");
    public string PopupConfirmText => _loc.GetString("HandViz_Discard");
    public string PopupCancelText => _loc.GetString("HandViz_Save");
    /// <summary>
    /// One label per Finger name in declaration order, looked up by the key "HandViz_Finger_" plus
    /// the name.
    /// </summary>
    public string[] FingerLabels => Enum.GetNames<Finger>().Select(f => _loc.GetString($"HandViz_Finger_{f}")).ToArray();
    public string[] PoseLabels => [_loc.GetString("HandViz_Pose_Flat"), _loc.GetString("HandViz_Pose_Fist")];
    /// <summary>
    /// A curl of 0.5 (90° summed over the finger's joints) or more counts as bent.
    /// </summary>
    public string FingerStateText(float curl) => _loc.GetString(curl >= 0.5f ? "HandViz_State_Bent" : "HandViz_State_Open");

    private string StatusText(bool connected, string hand) =>
        _loc.Format(connected ? "HandViz_Status_Connected" : "HandViz_Status_Disconnected", hand);

    // ---------- per-hand data for the view ----------

    public HandJointDef[]? JointDefs(HandSide side) => State(side).Defs;
    public Matrix4x4[]? World(HandSide side) => State(side).World;
    /// <summary>Curl per finger (thumb..pinky), 0 = straight, 1 = 180° or more summed over its joints.</summary>
    public float[] FingerCurls(HandSide side) => State(side).Curls;
    /// <summary>Flat and fist scores from the mean curl.</summary>
    public float[] PoseScores(HandSide side)
    {
        // Each curl is already capped at 1, so both scores lie in 0..1 and add up to 1; a mean of
        // 0.3 gives flat 0.7 and fist 0.3.
        float mean = State(side).Curls.Average();
        return [1f - mean, mean];
    }

    /// <summary>
    /// The prefix picks the level: "[ERROR]" gives Error, "[WARN]" gives Warning, and anything else
    /// gives Info.
    /// </summary>
    public void OnGlDiagnostic(string message) =>
        _log.AddLog(message, LogSource.HandVisualization,
            message.StartsWith("[ERROR]") ? LogLevel.Error : message.StartsWith("[WARN]") ? LogLevel.Warning : LogLevel.Info);

    /// <summary>
    /// Any side other than Left maps to the right hand.
    /// </summary>
    private HandState State(HandSide side) => side == HandSide.Left ? _left : _right;

    // ---------- clock ----------

    /// <summary>Starts the view clock (about 60 Hz); a second call does nothing.</summary>
    public void Start()
    {
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TickMs) };
        // DispatcherTimer ticks on the UI thread, so Tick can set bound properties directly.
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    /// <summary>
    /// In playback the tick only advances the clock-driven frame and returns, leaving ShowFrame to
    /// raise FrameUpdated; in live mode it refreshes both hands and raises FrameUpdated once at the
    /// end.
    /// </summary>
    internal void Tick()
    {
        if (IsPlaybackMode)
        {
            if (IsPlaying) AdvancePlayback();
            return;
        }

        foreach (var s in new[] { _left, _right })
        {
            var device = s.Side == HandSide.Left ? _store.GetLeftHandDevice() : _store.GetRightHandDevice();
            // A null device counts as disconnected.
            bool connected = device?.DeviceCommStatus == GloveDeviceCommStatus.Connected;
            if (s.Side == HandSide.Left) IsLeftConnected = connected; else IsRightConnected = connected;
            // Runs for a disconnected hand too, so the joint layout is ready as soon as the
            // library reports links.
            RefreshDefs(s);
            s.Connected = connected;
            // A skipped hand keeps its last World and curls.
            if (!connected || s.Defs == null) continue;
            s.World = NativeWorldPose.ToNodeWorld(_hand.WorldTransforms(s.Side), s.Names, s.NameToNode, s.Defs.Length);
            // The native rotations are converted into the right-handed convention before curls are
            // computed.
            var locals = HandCoordinateConvention.FromNativeFlat(_hand.Quaternions(s.Side), HandCoordinateSystem.RightHanded);
            // Only indices present in both arrays are used, and wrist links are dropped, so
            // FingerLocals holds the non-wrist rotations in link order, which is the layout
            // ShowFrame rebuilds from a file.
            s.SetFingerLocals(Enumerable.Range(0, Math.Min(locals.Length, s.Names.Count))
                .Where(i => !LocalPoseChain.IsWrist(s.Names[i])).Select(i => locals[i]).ToArray());
        }

        // Timestamps come from the recording stopwatch, so the first row is near 0 ms and rows lie
        // about TickMs apart; a hand without a glove is passed as null.
        if (IsRecording)
        {
            // One row per shown frame; a hand without a glove is written as identity rows.
            _recorded.Add(new RecordedFrame(_clock.ElapsedMilliseconds,
                _left.Connected ? ToFile(_left.FingerLocals) : null,
                _right.Connected ? ToFile(_right.FingerLocals) : null));
            RecordingTimeText = FormatTime(_clock.ElapsedMilliseconds);
        }
        FrameUpdated?.Invoke();
    }

    /// <summary>Rebuilds a hand's joint definitions when the library reports other output links.</summary>
    private void RefreshDefs(HandState s)
    {
        // Change is detected by reference, not by content: a new list instance triggers a rebuild
        // even when the names are equal.
        var names = _hand.OutputLinkNames(s.Side);
        if (ReferenceEquals(names, s.Names)) return;
        s.Names = names;
        // No links gives null Defs, which makes Tick and ShowFrame skip that hand's pose.
        s.Defs = names.Count == 0 ? null : HandJointDef.FromOutputLinks(names);
        // Joint name to node index, ignoring case.
        s.NameToNode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in s.Defs ?? []) s.NameToNode[d.Name] = d.NodeIndex;
        // The old matrices index the previous definitions, so they are dropped.
        s.World = null;
        JointDefsChanged?.Invoke(s.Side);
    }

    // The file holds left-handed rotations like the OSC output; the flip is its own inverse.
    private static Quaternion[] ToFile(Quaternion[] q) =>
        Array.ConvertAll(q, x => HandCoordinateConvention.Convert(x, HandCoordinateSystem.LeftHanded));

    // ---------- calibration ----------

    [RelayCommand]
    private async Task Calibrate()
    {
        // Does nothing without a view callback or a connected glove; the left hand is chosen when
        // both are connected.
        if (OpenCalibration == null || !(IsLeftConnected || IsRightConnected)) return;
        await OpenCalibration(IsLeftConnected ? HandSide.Left : HandSide.Right);
    }

    // ---------- recording ----------

    [RelayCommand]
    private void StartRecording()
    {
        // Repeats the button's condition, so the command does nothing outside idle mode or without
        // a glove.
        if (!CanStartRecording) return;
        _recorded.Clear();
        StatusMessage = null;
        RecordingTimeText = FormatTime(0);
        _clock.Restart();
        IsRecording = true;
    }

    /// <summary>
    /// The flag is cleared before the picker is awaited, so Tick adds no frames while the dialog is
    /// open.
    /// </summary>
    [RelayCommand]
    private async Task StopRecording()
    {
        _clock.Stop();
        IsRecording = false;
        await SaveRecordingAsync();
    }

    /// <summary>Asks for a file and writes the frames; a cancelled picker asks whether to discard.</summary>
    private async Task SaveRecordingAsync()
    {
        // Without a picker nothing is written, and the frames remain.
        if (ShowSavePicker == null) return;
        var path = await ShowSavePicker(_loc.GetString("HandViz_SaveTitle"), CsvFilters,
            $"hand_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        // A cancelled picker shows the popup: PopupConfirm discards the frames, and PopupCancel
        // reopens the picker.
        if (path == null)
        {
            IsPopupVisible = true;
            return;
        }
        try
        {
            CsvMotionExporter.Export(path, _recorded);
            StatusMessage = _loc.Format("HandViz_Saved", Path.GetFileName(path));
            _log.AddLog($"Recording saved: {path} ({_recorded.Count} frames)", LogSource.HandVisualization, LogLevel.Info);
            // Frames are cleared only after a successful export; after an exception they stay
            // until the next StartRecording.
            _recorded.Clear();
        }
        catch (Exception ex)
        {
            StatusMessage = _loc.Format("HandViz_SaveFailed", ex.Message);
            _log.AddLog($"Recording save failed: {ex.Message}", LogSource.HandVisualization, LogLevel.Error);
        }
    }

    [RelayCommand]
    private void PopupConfirm()
    {
        // Discard the unsaved recording.
        IsPopupVisible = false;
        _recorded.Clear();
    }

    /// <summary>
    /// The button labelled Save runs the picker again; cancelling once more shows the popup again,
    /// until the user saves or discards.
    /// </summary>
    [RelayCommand]
    private async Task PopupCancel()
    {
        IsPopupVisible = false;
        await SaveRecordingAsync();
    }

    /// <summary>
    /// A single filter in the "label|*.csv" form the picker callbacks take.
    /// </summary>
    private string[] CsvFilters => [$"{_loc.GetString("HandViz_CsvFiles")}|*.csv"];

    // ---------- playback ----------

    [RelayCommand]
    private Task LoadRecording() => OpenPlaybackAsync();

    [RelayCommand]
    private Task OpenPlaybackFile() => OpenPlaybackAsync();

    private async Task OpenPlaybackAsync()
    {
        if (ShowOpenPicker == null) return;
        var path = await ShowOpenPicker(_loc.GetString("HandViz_OpenTitle"), CsvFilters);
        if (path == null) return;
        List<RecordedFrame> frames;
        try
        {
            frames = CsvMotionReader.Read(path);
        }
        catch (Exception ex)
        {
            // A read error becomes an empty list, so it shows the same status message as an empty
            // file.
            frames = [];
            _log.AddLog($"Recording load failed: {path}: {ex.Message}", LogSource.HandVisualization, LogLevel.Error);
        }
        if (frames.Count == 0)
        {
            StatusMessage = _loc.Format("HandViz_LoadFailed", Path.GetFileName(path));
            return;
        }

        // The frames are set before the mode flag, so bindings raised by IsPlaybackMode already
        // read the new list.
        _playback = frames;
        IsPlaying = false;
        PlaybackFileName = Path.GetFileName(path);
        StatusMessage = null;
        IsPlaybackMode = true;
        // These depend on _playback rather than on a generated property, so they are raised by
        // hand.
        OnPropertyChanged(nameof(PlaybackTotalTimeText));
        OnPropertyChanged(nameof(PlaybackFrameCount));
        // Opens paused on the first frame.
        ShowFrame(0);
    }

    [RelayCommand]
    private void ClosePlayback()
    {
        IsPlaying = false;
        IsPlaybackMode = false;
        _playback = [];
        // Because the list is cleared first, the dependent texts recompute against no frames:
        // progress 0, time 00:00.0 and empty info.
        PlaybackIndex = 0;
    }

    [RelayCommand]
    private void TogglePlayPause()
    {
        if (!IsPlaybackMode) return;
        // Pressing play on the last frame restarts from the first.
        if (!IsPlaying && PlaybackIndex >= _playback.Count - 1) ShowFrame(0);
        IsPlaying = !IsPlaying;
        // Rebases on both play and pause, so timing resumes from the frame on screen.
        RebaseClock();
    }

    [RelayCommand]
    private void StepForward() => Step(1);

    [RelayCommand]
    private void StepBackward() => Step(-1);

    private void Step(int delta)
    {
        if (!IsPlaybackMode) return;
        IsPlaying = false;
        // Clamped to the list, so stepping past either end stays on the first or last frame.
        ShowFrame(Math.Clamp(PlaybackIndex + delta, 0, _playback.Count - 1));
    }

    /// <summary>Moves playback to a position 0..1 of the recording's duration.</summary>
    public void Seek(double ratio)
    {
        if (!IsPlaybackMode) return;
        // Target is the first timestamp plus ratio × duration; for frames from 1000 to 11000 ms,
        // ratio 0.25 gives 1000 + 2500 = 3500 ms, and the last frame at or before that is shown.
        long target = _playback[0].TimestampMs + (long)(Math.Clamp(ratio, 0, 1) * PlaybackMs(_playback.Count - 1));
        ShowFrame(FrameAt(target));
        // Rebased so that a running playback continues from the sought frame.
        RebaseClock();
    }

    private void RebaseClock()
    {
        _playBaseMs = _playback[PlaybackIndex].TimestampMs;
        _clock.Restart();
    }

    private void AdvancePlayback()
    {
        // For example, a base of 3500 ms with 200 ms elapsed selects the last frame at or before
        // 3700 ms.
        int index = FrameAt(_playBaseMs + _clock.ElapsedMilliseconds);
        // Reaching the last frame pauses; the frame is still shown below.
        if (index >= _playback.Count - 1) IsPlaying = false;
        // A tick that falls between two recorded rows shows nothing new and raises no
        // FrameUpdated.
        if (index != PlaybackIndex) ShowFrame(index);
    }

    /// <summary>Last frame at or before the timestamp.</summary>
    private int FrameAt(long timestampMs)
    {
        // Linear scan from the start; any time before the second frame, including before the
        // first, gives 0.
        int i = 0;
        while (i + 1 < _playback.Count && _playback[i + 1].TimestampMs <= timestampMs) i++;
        return i;
    }

    private void ShowFrame(int index)
    {
        PlaybackIndex = index;
        var frame = _playback[index];
        foreach (var s in new[] { _left, _right })
        {
            RefreshDefs(s);
            // ToFile also converts file rotations back, since the flip is its own inverse; a hand
            // stored as null becomes an empty array, which gives zero curls and an identity pose.
            var recorded = ToFile((s.Side == HandSide.Left ? frame.LeftQuats : frame.RightQuats) ?? []);
            s.SetFingerLocals(recorded);
            if (s.Defs == null) continue;
            // Recorded joints are the non-wrist links in link order; the wrist stays at rest.
            var locals = new Quaternion[s.Names.Count];
            // j advances only on non-wrist links; links beyond the recorded count get identity.
            for (int i = 0, j = 0; i < locals.Length; i++)
                locals[i] = LocalPoseChain.IsWrist(s.Names[i]) || j >= recorded.Length ? Quaternion.Identity : recorded[j++];
            // Built on the library's rest transforms, not on live world transforms.
            s.World = LocalPoseChain.ToNodeWorld(locals, s.Names, _hand.RestWorldTransforms(s.Side), s.NameToNode, s.Defs.Length);
        }
        FrameUpdated?.Invoke();
    }

    /// <summary>
    /// Offset from the first frame; a negative index or an empty list gives 0.
    /// </summary>
    private long PlaybackMs(int index) =>
        index < 0 || _playback.Count == 0 ? 0 : _playback[index].TimestampMs - _playback[0].TimestampMs;

    /// <summary>
    /// Minutes, seconds and tenths; for example, 75300 ms gives "01:15.3".
    /// </summary>
    private static string FormatTime(long ms) => TimeSpan.FromMilliseconds(ms).ToString(@"mm\:ss\.f");

    private sealed class HandState(HandSide side)
    {
        public HandSide Side { get; } = side;
        /// <summary>
        /// Live connection as of the last tick; recording reads it to decide between rotations and
        /// null.
        /// </summary>
        public bool Connected;
        public IReadOnlyList<string> Names = [];
        public Dictionary<string, int> NameToNode = [];
        public HandJointDef[]? Defs;
        public Matrix4x4[]? World;
        public Quaternion[] FingerLocals = [];
        /// <summary>
        /// One slot per finger token, indexed by LocalPoseChain.FingerOf.
        /// </summary>
        public float[] Curls = new float[LocalPoseChain.FingerTokens.Length];

        /// <summary>Keeps the non-wrist link rotations and sums each finger's joint angles.</summary>
        public void SetFingerLocals(Quaternion[] fingerLocals)
        {
            FingerLocals = fingerLocals;
            // fingerLocals[j] pairs with the j-th non-wrist name.
            var fingerNames = Names.Where(n => !LocalPoseChain.IsWrist(n)).ToList();
            Array.Clear(Curls);
            for (int j = 0; j < Math.Min(fingerLocals.Length, fingerNames.Count); j++)
            {
                int f = LocalPoseChain.FingerOf(fingerNames[j]);
                // The rotation angle is 2·acos(|w|), and dividing by π gives half-turns, so a 90°
                // joint adds 0.5; |w| is capped at 1 to keep acos in range, and names FingerOf
                // maps below 0 are skipped.
                if (f >= 0) Curls[f] += 2f * MathF.Acos(Math.Min(1f, MathF.Abs(fingerLocals[j].W))) / MathF.PI;
            }
            // Capped at 1; three joints at 80° each sum to 240°, about 1.33, which becomes 1.
            for (int f = 0; f < Curls.Length; f++) Curls[f] = Math.Min(1f, Curls[f]);
        }
    }
}
