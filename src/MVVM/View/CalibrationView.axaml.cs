/*
 * Shows the view model's demo asset in the calibration view, refreshing it when the data context
 * becomes a CalibrationViewModel or its DemoAssetPath changes. Each refresh clears the previous
 * picture, then either inserts an animated GifImage into DemoPanel or loads a bitmap into
 * DemoImage. If loading fails, DemoMissingText is shown instead.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Labs.Gif;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Spine.MVVM.ViewModel;

namespace Spine.MVVM.View;

public partial class CalibrationView : UserControl
{
    /// <summary>
    /// Holds the GifImage currently in the panel, or null when none is shown, so the next refresh
    /// can remove it.
    /// </summary>
    private GifImage? _gifControl;

    public CalibrationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, EventArgs e)
    {
        if (DataContext is CalibrationViewModel vm)
        {
            vm.PropertyChanged += OnVmPropertyChanged;
            RefreshDemoImage(vm.DemoAssetPath);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CalibrationViewModel.DemoAssetPath))
        {
            if (sender is CalibrationViewModel vm)
            {
                // Posted to the UI thread because the property change may arrive from another
                // thread.
                Dispatcher.UIThread.Post(() => RefreshDemoImage(vm.DemoAssetPath));
            }
        }
    }

    private void RefreshDemoImage(string? uriString)
    {
        var image = this.FindControl<Image>("DemoImage");
        var panel = this.FindControl<Grid>("DemoPanel");
        var missing = this.FindControl<TextBlock>("DemoMissingText");
        if (image is null || panel is null) return;

        // Clearing first means an empty path or a failed load leaves no stale image behind.
        image.Source = null;
        RemoveGif(panel);
        if (missing is not null) missing.IsVisible = false;

        if (string.IsNullOrEmpty(uriString)) return;

        try
        {
            var uri = new Uri(uriString);
            // Matched case-insensitively, so "demo.GIF" also gets the animated control.
            if (uriString.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
            {
                _gifControl = new GifImage
                {
                    Source = uri,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                // Index 0 puts the GIF beneath the grid's other children.
                panel.Children.Insert(0, _gifControl);
            }
            else
            {
                // Throws for a missing asset, which the catch below turns into the missing-text
                // message.
                using var stream = AssetLoader.Open(uri);
                image.Source = new Bitmap(stream);
            }
        }
        catch (Exception)
        {
            // Fallback text if asset missing
            image.Source = null;
            RemoveGif(panel);
            if (missing is not null) missing.IsVisible = true;
        }
    }

    private void RemoveGif(Grid panel)
    {
        if (_gifControl is null) return;
        panel.Children.Remove(_gifControl);
        _gifControl = null;
    }
}
