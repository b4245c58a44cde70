using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Spine.GL;
using Spine.MVVM;
using Spine.MVVM.ViewModel;
using Spine.Service.Gl;
using Spine.Service.Options;
using Spine.Service.Recording;
using Spine.Service.Style;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia;
using QuaternionF = Spine.GL.Fbx.QuaternionF;
using Vector3F = Spine.GL.Fbx.Vector3F;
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

  public HandVisualizationView()
  {
    InitializeComponent();
  }

  private void InitializeComponent()
  {
    AvaloniaXamlLoader.Load(this);
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);

    if (DataContext is HandVisualizationViewModel vm)
    {
      vm.GlPanel.GlInitialized += ver => vm.OnGlInitialized(ver);
      vm.GlPanel.SetExternalRenderHost(HandVisualizationGlHost);

      vm.PropertyChanged += (_, args) =>
      {
        // Meshes are loaded only when IsLoaded turns true, not when it turns false.
        if (args.PropertyName == nameof(vm.IsLoaded) && vm.IsLoaded)
        {
          LoadMeshes(vm);
        }
        else if (args.PropertyName == nameof(vm.UseSkinnedFbxHand))
        {
          ApplyRenderMode(vm);
        }
      };
    }
  }

  protected override void OnLoaded(RoutedEventArgs e)
  {
    base.OnLoaded(e);
    HandVisualizationGlHost.Focus();
  }

  /// <summary>
  /// The vitality bars are rebuilt on every size change.
  /// </summary>
  private void VitalityBarsPanel_SizeChanged(object? sender, SizeChangedEventArgs e)
  {
    CreateVitalityBarsUI();
  }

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

    // Returns null when there is no top level or the user cancels the picker.
    return file?.Path?.LocalPath;
  }

  public async Task<FbxExportOptions?> ShowFbxHandFlavorPickerAsync(double leftCoverage, double rightCoverage)
  {
    // Continuations run asynchronously so code awaiting this method does not resume inline inside
    // a click handler before dialog.Close() has run.
    var tcs = new TaskCompletionSource<FbxExportOptions?>(TaskCreationOptions.RunContinuationsAsynchronously);
    // A hand is selectable only with coverage above zero. Both needs both hands to have coverage.
    bool leftFbxOk = leftCoverage > 0;
    bool rightFbxOk = rightCoverage > 0;

    var leftBtn = MakeRecordStyleButton(HandSegmentLabel(_vm?.LeftHandText ?? "Left", leftCoverage));
    var rightBtn = MakeRecordStyleButton(HandSegmentLabel(_vm?.RightHandText ?? "Right", rightCoverage));
    var bothBtn = MakeRecordStyleButton(_vm?.BothHandsText ?? "Both");
    leftBtn.IsEnabled = leftFbxOk;
    rightBtn.IsEnabled = rightFbxOk;
    bothBtn.IsEnabled = leftFbxOk && rightFbxOk;

    // Preselects Both when both hands have coverage, otherwise the first hand that has some. When
    // neither has coverage this is RightOnly, with every hand button disabled.
    var hands = leftFbxOk && rightFbxOk ? HandExportSelection.Both
              : leftFbxOk ? HandExportSelection.LeftOnly
              : HandExportSelection.RightOnly;

    // Clicks reassign the captured hands variable, so the engine buttons read whichever selection
    // is current when they are clicked.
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

    // The layout gives three equal-width buttons in columns 0, 2 and 4, separated by fixed 6-px
    // gaps.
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

    // The window is borderless and transparent, so the rounded panel below supplies the visible
    // background and shadow.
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

    // The result is set before Close because Close raises Closed, which tries to set null.
    // TrySetResult keeps the first value, so the chosen engine wins.
    unrealBtn.Click += (_, _) => { tcs.TrySetResult(new FbxExportOptions(FbxTargetEngine.Unreal, hands)); dialog.Close(); };
    unityBtn.Click += (_, _) => { tcs.TrySetResult(new FbxExportOptions(FbxTargetEngine.Unity, hands)); dialog.Close(); };
    cancelBtn.Click += (_, _) => { tcs.TrySetResult(null); dialog.Close(); };
    // This covers closes not made by these buttons. It also ensures the task is complete once
    // ShowDialog returns.
    dialog.Closed += (_, _) => tcs.TrySetResult(null);
    dialog.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Escape)
      {
        tcs.TrySetResult(null);
        dialog.Close();
      }
    };

    // Without an owning Window no dialog is shown, and the picker resolves to null as if
    // cancelled.
    if (TopLevel.GetTopLevel(this) is Window owner)
      await dialog.ShowDialog(owner);
    else
      tcs.TrySetResult(null);

    return await tcs.Task;
  }
}
