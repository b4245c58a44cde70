/*
 * Avalonia user control with one styled boolean property, IsLeftGlove, which defaults to true and
 * can be set from bindings or styles.
 */
using Avalonia;
using Avalonia.Controls;

namespace Spine.MVVM.View;

public partial class EmptyAtlasDeviceControl : UserControl
{
    public static readonly StyledProperty<bool> IsLeftGloveProperty =
    AvaloniaProperty.Register<EmptyAtlasDeviceControl, bool>(
        nameof(IsLeftGlove),
        defaultValue: true);


    /// <summary>
    /// The getter and setter only forward to the registered styled property.
    /// </summary>
    public bool IsLeftGlove
    {
        get => GetValue(IsLeftGloveProperty);
        set => SetValue(IsLeftGloveProperty, value);
    }

    public EmptyAtlasDeviceControl()
    {
        InitializeComponent();
    }
}
