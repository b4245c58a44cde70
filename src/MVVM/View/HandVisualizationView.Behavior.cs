/*
 * Connects a hand visualization view model to two OpenGL hand panels and four rows of labelled
 * bars. When the DataContext changes, the view detaches from the previous view model and attaches
 * to the new one. It also gives the new view model delegates for file pickers and calibration,
 * loads both hands' meshes and rebuilds the rows. Each FrameUpdated pushes world transforms to
 * both panels and rewrites bar widths, colours and labels from the current finger curls and pose
 * scores. Dragging on a panel orbits that panel's camera. A borderless modal dialog asks which
 * hands and which target engine to use for FBX export, returning null when cancelled.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Spine.Common.Enums;
using Spine.MVVM.ViewModel;
using Spine.Service.Recording;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Input.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;

namespace Spine.MVVM.View;

public partial class HandVisualizationView : UserControl
{
  /// <summary>
  /// Keeps the three controls of one finger row, so that each frame can write to them directly
  /// without searching the visual tree.
  /// </summary>
  private readonly struct FingerBarHandle
  {
    public readonly ScaleTransform Scale;
    public readonly Border Fill;
    public readonly TextBlock StateLabel;

    public FingerBarHandle(ScaleTransform s, Border f, TextBlock l)
    {
      Scale = s;
      Fill = f;
      StateLabel = l;
    }
  }

  /// <summary>
  /// Pose counterpart of FingerBarHandle; its label shows the score as a percentage.
  /// </summary>
  private readonly struct PoseBarHandle
  {
    public readonly ScaleTransform Scale;
    public readonly Border Fill;
    public readonly TextBlock ScoreLabel;

    public PoseBarHandle(ScaleTransform s, Border f, TextBlock l)
    {
      Scale = s;
      Fill = f;
      ScoreLabel = l;
    }
  }

  /// <summary>
  /// The view model this view is subscribed to, kept so that its handlers can be detached when the
  /// DataContext changes.
  /// </summary>
  private HandVisualizationViewModel? _vm;
  /// <summary>
  /// Starts empty so the per-frame loops do nothing until BuildValueRows has run.
  /// </summary>
  private FingerBarHandle[] _leftFingerBars = [], _rightFingerBars = [];
  private PoseBarHandle[] _leftPoseBars = [], _rightPoseBars = [];
  /// <summary>
  /// Last pointer position of a drag in this view's coordinates, or null while no button is held;
  /// both panels share it.
  /// </summary>
  private Point? _orbitFrom;

  public HandVisualizationView()
  {
    InitializeComponent();
    // HandGlControl defaults to the left hand; the right panel loads the right meshes.
    RightGlControl.Side = HandSide.Right;
    foreach (var gl in new[] { LeftGlControl, RightGlControl })
    {
      // Dragging on a hand panel orbits its camera.
      gl.PointerPressed += (_, e) => _orbitFrom = e.GetPosition(this);
      gl.PointerReleased += (_, _) => _orbitFrom = null;
      gl.PointerMoved += (_, e) =>
      {
        // Moves without a prior press do not orbit.
        if (_orbitFrom is not { } from) return;
        var to = e.GetPosition(this);
        // Passes the change since the last event, for example (100,50) to (104,47) gives (4,-3).
        // Storing the new position then keeps the next delta incremental rather than cumulative.
        gl.ApplyOrbitDelta((float)(to.X - from.X), (float)(to.Y - from.Y));
        _orbitFrom = to;
      };
    }
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);

    // Without detaching, the old view model would keep driving this view alongside the new one.
    if (_vm != null)
    {
      _vm.PropertyChanged -= OnVmPropertyChanged;
      _vm.JointDefsChanged -= LoadMeshes;
      _vm.FrameUpdated -= OnFrameUpdated;
    }
    _vm = DataContext as HandVisualizationViewModel;
    if (_vm is not { } vm) return;

    vm.PropertyChanged += OnVmPropertyChanged;
    vm.JointDefsChanged += LoadMeshes;
    vm.FrameUpdated += OnFrameUpdated;
    // These delegates let the view model open dialogs without holding a reference to the view.
    vm.ShowSavePicker = ShowSavePickerAsync;
    vm.ShowOpenPicker = ShowOpenPickerAsync;
    vm.OpenCalibration = OpenCalibrationAsync;
    LeftGlControl.GlDiagCallback = vm.OnGlDiagnostic;
    RightGlControl.GlDiagCallback = vm.OnGlDiagnostic;
    // The events only report later changes, so the current state is applied once here.
    LoadMeshes(HandSide.Left);
    LoadMeshes(HandSide.Right);
    ApplyRenderMode();
    ApplyConnection();
    BuildValueRows();
  }

  protected override void OnLoaded(RoutedEventArgs e)
  {
    base.OnLoaded(e);
    // Start runs only if a view model was attached before the control loaded.
    LeftGlControl.Focus();
    _vm?.Start();
  }

  private HandGlControl Gl(HandSide side) => side == HandSide.Left ? LeftGlControl : RightGlControl;

  private void LoadMeshes(HandSide side)
  {
    // A null result leaves that panel with the meshes it already has.
    if (_vm?.JointDefs(side) is { } defs) Gl(side).LoadMeshes(defs);
  }

  private void ApplyRenderMode()
  {
    // A missing view model selects RigidUrdf.
    var mode = _vm?.IsSkinnedFbxEnabled == true ? HandRenderMode.SkinnedFbx : HandRenderMode.RigidUrdf;
    LeftGlControl.RenderMode = mode;
    RightGlControl.RenderMode = mode;
  }

  /// <summary>Status dots and disconnected overlays; a playback shows both hands.</summary>
  private void ApplyConnection()
  {
    if (_vm is not { } vm) return;
    // Green when connected, grey otherwise.
    LeftStatusDot.Fill = ColorBrush(vm.IsLeftConnected ? 0xFF4CAF50 : 0xFF555555);
    RightStatusDot.Fill = ColorBrush(vm.IsRightConnected ? 0xFF4CAF50 : 0xFF555555);
    // During playback the overlay stays hidden even when the glove is not connected.
    LeftDisconnectedOverlay.IsVisible = !vm.IsLeftConnected && !vm.IsPlaybackMode;
    RightDisconnectedOverlay.IsVisible = !vm.IsRightConnected && !vm.IsPlaybackMode;
  }

  private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    switch (e.PropertyName)
    {
      case nameof(HandVisualizationViewModel.IsSkinnedFbxEnabled):
        ApplyRenderMode();
        break;
      case nameof(HandVisualizationViewModel.IsLeftConnected):
      case nameof(HandVisualizationViewModel.IsRightConnected):
      case nameof(HandVisualizationViewModel.IsPlaybackMode):
        ApplyConnection();
        break;
      // A null or empty PropertyName means every property may have changed, as
      // INotifyPropertyChanged defines.
      case null or "":
        // Language change: the row labels are rebuilt in the new language.
        BuildValueRows();
        break;
    }
  }

  private void OnFrameUpdated()
  {
    if (_vm is not { } vm) return;
    foreach (var side in new[] { HandSide.Left, HandSide.Right })
    {
      Gl(side).WorldTransforms = vm.World(side);
      Gl(side).RequestRedraw();
      var curls = vm.FingerCurls(side);
      var fingers = side == HandSide.Left ? _leftFingerBars : _rightFingerBars;
      // Bounded by the shorter array, so extra bars keep their previous values and extra curls are
      // ignored.
      for (int i = 0; i < fingers.Length && i < curls.Length; i++)
      {
        // With the left-edge origin from BarRow, a curl of 0.25 fills a quarter of the track;
        // values of 0.5 and above turn the fill orange.
        fingers[i].Scale.ScaleX = curls[i];
        fingers[i].Fill.Background = ColorBrush(curls[i] >= 0.5f ? 0xFFFF7500 : 0xFF4CAF50);
        fingers[i].StateLabel.Text = vm.FingerStateText(curls[i]);
      }
      var scores = vm.PoseScores(side);
      var poses = side == HandSide.Left ? _leftPoseBars : _rightPoseBars;
      for (int i = 0; i < poses.Length && i < scores.Length; i++)
      {
        // Scores of 0.8 and above turn orange, and P0 formats 0.83 as a whole percentage such as
        // "83%".
        poses[i].Scale.ScaleX = scores[i];
        poses[i].Fill.Background = ColorBrush(scores[i] >= 0.8f ? 0xFFFF7500 : 0xFF90CAF9);
        poses[i].ScoreLabel.Text = $"{scores[i]:P0}";
      }
    }
    // The REC dot blinks twice a second while recording.
    RecDot.Opacity = Environment.TickCount64 / 500 % 2 == 0 ? 1 : 0.3;
  }

  private void BuildValueRows()
  {
    if (_vm is not { } vm) return;
    // Clearing first keeps a rebuild from doubling the rows.
    foreach (var rows in new[] { LeftFingerRows, RightFingerRows, LeftPoseRows, RightPoseRows }) rows.Children.Clear();
    // Handle arrays follow label order, so bar i receives curls[i] or scores[i] in OnFrameUpdated.
    _leftFingerBars = vm.FingerLabels.Select(l => { var r = BarRow(LeftFingerRows, l); return new FingerBarHandle(r.Scale, r.Fill, r.Label); }).ToArray();
    _rightFingerBars = vm.FingerLabels.Select(l => { var r = BarRow(RightFingerRows, l); return new FingerBarHandle(r.Scale, r.Fill, r.Label); }).ToArray();
    _leftPoseBars = vm.PoseLabels.Select(l => { var r = BarRow(LeftPoseRows, l); return new PoseBarHandle(r.Scale, r.Fill, r.Label); }).ToArray();
    _rightPoseBars = vm.PoseLabels.Select(l => { var r = BarRow(RightPoseRows, l); return new PoseBarHandle(r.Scale, r.Fill, r.Label); }).ToArray();
  }

  /// <summary>Adds "name [bar] value" to a row panel; the bar fill scales from its left edge.</summary>
  private static (ScaleTransform Scale, Border Fill, TextBlock Label) BarRow(StackPanel rows, string name)
  {
    // ScaleX starts at 0, so a bar is empty until the first frame.
    var scale = new ScaleTransform(0, 1);
    // The left-middle origin makes scaling grow rightward from the track's start.
    var fill = new Border { RenderTransform = scale, RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative), CornerRadius = new CornerRadius(2) };
    var label = new TextBlock { [Grid.ColumnProperty] = 2, Foreground = ColorBrush(0xFF909090), FontSize = 11, MinWidth = 40 };
    // The name takes 64 px, the track fills the remaining space and the value column sizes to its
    // text.
    rows.Children.Add(new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("64,*,Auto"),
      ColumnSpacing = 6,
      Children =
      {
        new TextBlock { Text = name, Foreground = ColorBrush(0xFF909090), FontSize = 11 },
        new Border { [Grid.ColumnProperty] = 1, Height = 6, Background = ColorBrush(0xFF2A2A2A), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center, Child = fill },
        label,
      },
    });
    return (scale, fill, label);
  }

  private void PlaybackSlider_PointerReleased(object? sender, PointerReleasedEventArgs e)
  {
    // Seeking happens only on release, not for each intermediate slider value during a drag.
    _vm?.Seek(PlaybackSlider.Value);
  }

  /// <summary>Opens the calibration window for a hand, as the glove card does.</summary>
  private async Task OpenCalibrationAsync(HandSide side)
  {
    // Without the application's service provider no window is shown, and the task completes at
    // once.
    if (Application.Current is not App { Services: not null } app)
      return;

    CalibrationViewModel calibVm = app.Services.GetRequiredService<CalibrationViewModel>();
    calibVm.Start(side);
    CalibrationWindow win = new() { DataContext = calibVm };
    // Modal over the owning window when there is one; otherwise the window is shown non-modally
    // and the task completes immediately.
    if (TopLevel.GetTopLevel(this) is Window owner)
      await win.ShowDialog(owner);
    else
      win.Show();
  }

  public async Task<string?> ShowOpenPickerAsync(string title, string[] filters)
  {
    var topLevel = TopLevel.GetTopLevel(this);
    // With no top level there is no storage provider, and the caller gets null as for a cancel.
    if (topLevel == null) return null;

    var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = title,
      FileTypeFilter = ParseFileFilters(filters),
      AllowMultiple = false,
    });
    // Only one file can be chosen, so the first entry is the result.
    return files.Count > 0 ? files[0].Path.LocalPath : null;
  }

  /// <summary>Each filter is "Name|*.ext;*.ext2".</summary>
  private static IReadOnlyList<FilePickerFileType> ParseFileFilters(string[] filters) =>
    filters.Select(f => f.Split('|')).Select(p => new FilePickerFileType(p[0]) { Patterns = p[1].Split(';') }).ToList();

  private static Button MakeRecordStyleButton(string text)
  {
    var button = new Button
    {
      Content = text,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Center,
      Padding = new Thickness(12, 6, 12, 6),
    };
    button.Classes.Add("RecordBtn");
    return button;
  }

  /// <summary>
  /// For example "Left" with 0.75 gives "Left 75%" (the percent format follows the current
  /// culture).
  /// </summary>
  private static string HandSegmentLabel(string hand, double coverage) => $"{hand} {coverage:P0}";

  /// <summary>
  /// The selected segment is orange and the others are dark grey.
  /// </summary>
  private static void StyleSegmentButton(Button button, bool selected) =>
    button.Background = ColorBrush(selected ? 0xFFFF7500 : 0xFF3A3A3A);

  public async Task<string?> ShowSavePickerAsync(string title, string[] filters, string suggestedFileName)
  {
    var topLevel = TopLevel.GetTopLevel(this);
    if (topLevel == null) return null;

    var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      Title = title,
      FileTypeChoices = ParseFileFilters(filters),
      SuggestedFileName = suggestedFileName
    });

    // Null when the dialog is dismissed without a file.
    return file?.Path?.LocalPath;
  }

  public async Task<FbxExportOptions?> ShowFbxHandFlavorPickerAsync(double leftCoverage, double rightCoverage)
  {
    // Continuations run asynchronously, so the awaiting caller does not resume inside a click
    // handler before dialog.Close runs.
    var tcs = new TaskCompletionSource<FbxExportOptions?>(TaskCreationOptions.RunContinuationsAsynchronously);
    // A hand with zero coverage cannot be exported, so its button and Both are disabled.
    bool leftFbxOk = leftCoverage > 0;
    bool rightFbxOk = rightCoverage > 0;

    var leftBtn = MakeRecordStyleButton(HandSegmentLabel(_vm?.LeftHandText ?? "Left", leftCoverage));
    var rightBtn = MakeRecordStyleButton(HandSegmentLabel(_vm?.RightHandText ?? "Right", rightCoverage));
    var bothBtn = MakeRecordStyleButton(_vm?.BothHandsText ?? "Both");
    leftBtn.IsEnabled = leftFbxOk;
    rightBtn.IsEnabled = rightFbxOk;
    bothBtn.IsEnabled = leftFbxOk && rightFbxOk;

    // Defaults to Both when both hands have data, otherwise to the available hand. With no data at
    // all it falls to RightOnly even though that button is disabled.
    var hands = leftFbxOk && rightFbxOk ? HandExportSelection.Both
              : leftFbxOk ? HandExportSelection.LeftOnly
              : HandExportSelection.RightOnly;

    // Reassigns the captured hands variable, so the engine buttons read the latest selection when
    // clicked.
    void SelectHands(HandExportSelection s)
    {
      hands = s;
      StyleSegmentButton(leftBtn, s == HandExportSelection.LeftOnly);
      StyleSegmentButton(rightBtn, s == HandExportSelection.RightOnly);
      StyleSegmentButton(bothBtn, s == HandExportSelection.Both);
    }

    SelectHands(hands);
    leftBtn.Click += (_, _) => SelectHands(HandExportSelection.LeftOnly);
    rightBtn.Click += (_, _) => SelectHands(HandExportSelection.RightOnly);
    bothBtn.Click += (_, _) => SelectHands(HandExportSelection.Both);

    // Columns 1 and 3 are fixed 6 px gaps between the three buttons.
    var handGrid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*"),
      Margin = new Thickness(0, 0, 0, 4),
    };
    Grid.SetColumn(leftBtn, 0);
    Grid.SetColumn(rightBtn, 2);
    Grid.SetColumn(bothBtn, 4);
    handGrid.Children.Add(leftBtn);
    handGrid.Children.Add(rightBtn);
    handGrid.Children.Add(bothBtn);

    var unityBtn = MakeRecordStyleButton("Unity");
    var unrealBtn = MakeRecordStyleButton("Unreal Engine");
    var cancelBtn = MakeRecordStyleButton(_vm?.CommonCancelText ?? "Cancel");

    // Borderless and transparent, so only the rounded, shadowed panel below is visible.
    var dialog = new Window
    {
      SystemDecorations = SystemDecorations.None,
      Background = Brushes.Transparent,
      TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
      SizeToContent = SizeToContent.WidthAndHeight,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      CanResize = false,
      MinWidth = 320,
    };

    var panel = new Border
    {
      Background = new SolidColorBrush(Color.FromRgb(31, 31, 31)),
      CornerRadius = new CornerRadius(8),
      BoxShadow = new BoxShadows(new BoxShadow
      {
        Blur = 32,
        OffsetX = 0,
        OffsetY = 8,
        Color = Color.FromArgb(180, 0, 0, 0),
      }),
      Padding = new Thickness(20, 16),
    };

    var stack = new StackPanel { Spacing = 8 };

    stack.Children.Add(new TextBlock
    {
      Text = _vm?.FbxHandSelectPromptText ?? string.Empty,
      Foreground = new SolidColorBrush(Color.FromRgb(175, 175, 175)),
      FontSize = 12,
      Margin = new Thickness(0, 0, 0, 4),
    });
    stack.Children.Add(handGrid);

    stack.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(58, 58, 58)), Margin = new Thickness(0, 2) });
    stack.Children.Add(new TextBlock
    {
      Text = _vm?.FbxEngineSelectPromptText ?? string.Empty,
      Foreground = new SolidColorBrush(Color.FromRgb(175, 175, 175)),
      FontSize = 12,
      Margin = new Thickness(0, 0, 0, 4),
    });

    stack.Children.Add(unityBtn);
    stack.Children.Add(unrealBtn);
    stack.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(58, 58, 58)), Margin = new Thickness(0, 2) });
    stack.Children.Add(cancelBtn);

    panel.Child = stack;
    dialog.Content = panel;

    // TrySetResult lets the first outcome win, so the Closed handler that fires during Close
    // cannot replace the chosen options with null.
    unrealBtn.Click += (_, _) => { tcs.TrySetResult(new FbxExportOptions(FbxTargetEngine.Unreal, hands)); dialog.Close(); };
    unityBtn.Click += (_, _) => { tcs.TrySetResult(new FbxExportOptions(FbxTargetEngine.Unity, hands)); dialog.Close(); };
    cancelBtn.Click += (_, _) => { tcs.TrySetResult(null); dialog.Close(); };
    // Closing by any other route resolves the task with null.
    dialog.Closed += (_, _) => tcs.TrySetResult(null);
    dialog.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Escape)
      {
        tcs.TrySetResult(null);
        dialog.Close();
      }
    };

    // Without an owning window no dialog is shown, and the result is null.
    if (TopLevel.GetTopLevel(this) is Window owner)
      await dialog.ShowDialog(owner);
    else
      tcs.TrySetResult(null);

    // By the time ShowDialog returns the dialog is closed, so the task already holds a result.
    return await tcs.Task;
  }
}
