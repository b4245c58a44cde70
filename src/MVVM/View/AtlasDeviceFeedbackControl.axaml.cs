/*
 * Shows per-finger feedback settings for one glove of an Atlas device by forwarding calls and
 * slider changes to a view model. The constructor fetches that view model from the application's
 * service provider, except in design mode. Initialize then passes the device and glove side on. If
 * no view model was found, Initialize, Clear and slider changes do nothing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Spine.Common.Hardware.DCI;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Spine.MVVM.Model.Atlas;
using Spine.MVVM.ViewModel;

namespace Spine.MVVM.View;

public partial class AtlasDeviceFeedbackControl : UserControl
{
    /// <summary>
    /// Defaults to true, so the control counts as the left glove until Initialize or a binding sets
    /// it.
    /// </summary>
    public static readonly StyledProperty<bool> IsLeftGloveProperty = AvaloniaProperty.Register<AtlasDeviceFeedbackControl, bool>(nameof(IsLeftGlove), true);
    public bool IsLeftGlove
    {
        get => GetValue(IsLeftGloveProperty);
        set => SetValue(IsLeftGloveProperty, value);
    }

    private AtlasDeviceFeedbackViewModel? _viewModel;


    //Default ctor for design-time and runtime
    public AtlasDeviceFeedbackControl()
    {
        InitializeComponent();

        // The designer has no service provider, so this leaves _viewModel null.
        if (Avalonia.Controls.Design.IsDesignMode) return;

        if (Avalonia.Application.Current is App app && app.Services is not null)
        {
            // If the service is missing or has another type, DataContext stays as it was.
            if (app.Services.GetService(typeof(AtlasDeviceFeedbackViewModel))
                is AtlasDeviceFeedbackViewModel vm)
            {
                DataContext = vm;
                _viewModel = vm;
            }
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void Initialize(AtlasDevice atlasDevice, bool isLeftGlove)
    {
        Console.WriteLine($"[Control] DataContext={DataContext?.GetHashCode()} _viewModel={_viewModel?.GetHashCode()}");
        // Stored in the styled property first so bindings see the same side that the view model
        // receives.
        IsLeftGlove = isLeftGlove;
        _viewModel?.Initialize(atlasDevice, IsLeftGlove);
    }

    public void Clear()
    {
        ClearImages();
        _viewModel?.Clear();
    }

    public void ClearImages()
    {
        if (_viewModel != null)
        {
            // This only turns off highlighting; no entries are removed here.
            foreach (var imageEntry in _viewModel.GloveImageSources)
                imageEntry.IsHighlighted = false;
        }
    }

    private void OnSliderValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_viewModel is null || sender is not Slider s) return;

        // The cast drops the fraction, so 42.7 becomes 42.
        var value = (int)s.Value;

        // The slider's Tag chooses the finger; a missing or unknown tag leaves every value
        // unchanged.
        switch (s.Tag?.ToString())
        {
            case "Thumb": _viewModel.ThumbFeedbackValue = value; break;
            case "Index": _viewModel.IndexFeedbackValue = value; break;
            case "Middle": _viewModel.MiddleFeedbackValue = value; break;
            case "Ring": _viewModel.RingFeedbackValue = value; break;
            case "Pinky": _viewModel.PinkyFeedbackValue = value; break;
        }
    }
}
