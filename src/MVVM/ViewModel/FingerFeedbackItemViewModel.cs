/*
 * Backs one finger's feedback control by storing a strength level and play state. It picks bar and
 * dot images from arrays chosen by play state and indexed by the clamped level. It reports level
 * changes and play toggles back to its owner through callbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Spine.Common.Enums;

namespace Spine.MVVM.ViewModel;

public partial class FingerFeedbackItemViewModel : ObservableObject
{
    private readonly IImage[] _playBarImages;
    private readonly IImage[] _pauseBarImages;
    private readonly IImage[] _playDotImages;
    private readonly IImage[] _pauseDotImages;
    private readonly IImage _playImage;
    private readonly IImage _pauseImage;
    private readonly Action<FingerFeedbackItemViewModel> _onLevelChanged;
    private readonly Action<FingerFeedbackItemViewModel> _onTogglePlay;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BarImage))]
    [NotifyPropertyChangedFor(nameof(DotImage))]
    private int _level;

    /// <summary>
    /// Changing play state also swaps the arrays BarImage and DotImage read from, so both are
    /// re-notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayPauseImage))]
    [NotifyPropertyChangedFor(nameof(BarImage))]
    [NotifyPropertyChangedFor(nameof(DotImage))]
    private bool _isPlaying;

    [ObservableProperty]
    private string _label = string.Empty;

    public Finger Finger { get; }

    public IReadOnlyList<StrengthOption> StrengthOptions { get; }

    /// <summary>
    /// Level is clamped to 0–3 before indexing, so each image array needs at least four entries;
    /// Level 7 shows index 3, Level -1 shows index 0.
    /// </summary>
    public IImage BarImage => (IsPlaying ? _playBarImages : _pauseBarImages)[ClampLevel(Level)];

    public IImage DotImage => (IsPlaying ? _playDotImages : _pauseDotImages)[ClampLevel(Level)];

    /// <summary>
    /// Shows the opposite action: the pause icon while playing.
    /// </summary>
    public IImage PlayPauseImage => IsPlaying ? _pauseImage : _playImage;

    public FingerFeedbackItemViewModel(
        Finger finger,
        string label,
        IReadOnlyList<StrengthOption> strengthOptions,
        IImage[] playBarImages,
        IImage[] pauseBarImages,
        IImage[] playDotImages,
        IImage[] pauseDotImages,
        IImage playImage,
        IImage pauseImage,
        Action<FingerFeedbackItemViewModel> onLevelChanged,
        Action<FingerFeedbackItemViewModel> onTogglePlay)
    {
        Finger = finger;
        Label = label;
        StrengthOptions = strengthOptions;
        _playBarImages = playBarImages;
        _pauseBarImages = pauseBarImages;
        _playDotImages = playDotImages;
        _pauseDotImages = pauseDotImages;
        _playImage = playImage;
        _pauseImage = pauseImage;
        _onLevelChanged = onLevelChanged;
        _onTogglePlay = onTogglePlay;
    }

    /// <summary>
    /// The generated setter calls this only when Level actually changes; the owner receives the
    /// item and reads Level itself.
    /// </summary>
    partial void OnLevelChanged(int value) => _onLevelChanged?.Invoke(this);

    /// <summary>
    /// Generates TogglePlayCommand; IsPlaying is not flipped here, so the owner's callback must set
    /// it.
    /// </summary>
    [RelayCommand]
    private void TogglePlay() => _onTogglePlay?.Invoke(this);

    private static int ClampLevel(int level) => Math.Clamp(level, 0, 3);
}
