/*
 * Avalonia control holding a HandSide in a styled property, which styles or bindings can set; it
 * stays Left until set.
 */
using Avalonia;
using Avalonia.Controls;
using Spine.Common.Enums;

namespace Spine.MVVM.View;

public partial class EmptyGloveDeviceControl : UserControl
{
    public static readonly StyledProperty<HandSide> SideProperty =
        AvaloniaProperty.Register<EmptyGloveDeviceControl, HandSide>(nameof(Side), HandSide.Left);

    public HandSide Side
    {
        get => GetValue(SideProperty);
        set => SetValue(SideProperty, value);
    }

    public EmptyGloveDeviceControl()
    {
        // Loads the control's XAML markup.
        InitializeComponent();
    }
}
