/*
 * Hosts a glove feedback panel whose view model, outside design mode, is taken from the
 * application's service provider at construction. Initialize and Clear forward to that view model.
 * Pressing a finger's bar sets its level from 0 to 3. The close button walks up the parent chain
 * to find a DeviceViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.MVVM.ViewModel;

namespace Spine.MVVM.View;

public partial class GloveDeviceFeedbackControl : UserControl
{
    public static readonly StyledProperty<HandSide> SideProperty =
        AvaloniaProperty.Register<GloveDeviceFeedbackControl, HandSide>(nameof(Side), HandSide.Left);

    public HandSide Side
    {
        get => GetValue(SideProperty);
        set => SetValue(SideProperty, value);
    }

    private GloveDeviceFeedbackViewModel? _viewModel;

    public GloveDeviceFeedbackControl()
    {
        InitializeComponent();
        // If the view model cannot be resolved, _viewModel stays null and Initialize and Clear do
        // nothing.
        if (!Avalonia.Controls.Design.IsDesignMode
            && Avalonia.Application.Current is App { Services: not null } app
            && app.Services.GetService(typeof(GloveDeviceFeedbackViewModel)) is GloveDeviceFeedbackViewModel vm)
        {
            DataContext = vm;
            _viewModel = vm;
        }
    }

    public void Initialize(GloveDevice gloveDevice, HandSide side)
    {
        System.Console.WriteLine($"[Control] DataContext={DataContext?.GetHashCode()} _viewModel={_viewModel?.GetHashCode()}");
        Side = side;
        _viewModel?.Initialize(gloveDevice, Side);
    }

    public void Clear()
    {
        _viewModel?.Clear();
    }

    private void OnBarTickPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not FingerFeedbackItemViewModel item)
        {
            return;
        }

        var width = control.Bounds.Width;
        // A bar with zero width, as before layout, would cause a division by zero, so the press is
        // ignored.
        if (width <= 0)
        {
            return;
        }

        var x = e.GetPosition(control).X;
        var fraction = System.Math.Clamp(x / width, 0.0, 1.0);
        // Maps the press position onto four levels. For example, x=50 on a 100-wide bar gives
        // 0.5*3=1.5, which rounds away from zero to 2.
        item.Level = (int)System.Math.Round(fraction * 3, System.MidpointRounding.AwayFromZero);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // 상위 컨트롤로 올라가며 DeviceViewModel을 찾아 CloseFeedback을 호출
        Control? p = this;
        // If no ancestor has a DeviceViewModel, nothing happens.
        while (p != null)
        {
            if (p.DataContext is DeviceViewModel deviceVM)
            {
                deviceVM.CloseFeedback();
                break;
            }
            p = p.Parent as Control;
        }
    }
}
