/*
 * Avalonia user control that loads its markup when constructed and exposes one styled bool, true
 * unless set, for bindings and styles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Spine.MVVM.View;

public partial class AtlasDeviceControl : UserControl
{
    public static readonly StyledProperty<bool> IsLeftGloveProperty =
        AvaloniaProperty.Register<AtlasDeviceControl, bool>(nameof(IsLeftGlove), defaultValue: true);

    public AtlasDeviceControl()
    {
        InitializeComponent();
    }

    public bool IsLeftGlove
    {
        get => GetValue(IsLeftGloveProperty);
        // Writes go through the property system, so bindings and styles see each change.
        set => SetValue(IsLeftGloveProperty, value);
    }
}
