/*
 * Drives a per-finger vibration feedback panel for one glove. The constructor loads the level
 * images, builds four strength options and five finger items, and hands each item callbacks into
 * this class. Initialize binds a device and hand side, stops every finger and restores each
 * finger's level from the device's FeedbackLevels array. Changing a level writes it back into that
 * array and resends the profile if the finger is playing; toggling play flips one finger and
 * resends the profile for all fingers. Clear stops every finger and asks the service to turn off
 * all vibration on the bound device.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Device;
using Spine.Service.Localization;

namespace Spine.MVVM.ViewModel
{
    public partial class GloveDeviceFeedbackViewModel : ViewModelBase
    {
        private readonly IGloveDeviceActionService _gloveDeviceActionService;
        private readonly ILocalizationService _localizationService;

        /// <summary>
        /// Loaded once and handed to every finger item, so all items share the same play and pause
        /// icons.
        /// </summary>
        private IImage? _playImage;
        private IImage? _pauseImage;

        /// <summary>
        /// Setting this runs OnSideChanged, which refreshes the header and image bindings.
        /// </summary>
        [ObservableProperty]
        private HandSide side;

        [ObservableProperty]
        private GloveDevice? _feedbackDevice;

        /// <summary>
        /// Recomputed on every read; OnLanguageChanged raises its change notice so the view rereads
        /// it in the new language.
        /// </summary>
        public string FeedbackTitleText => _localizationService.GetString("Glove_Feedback_Title");

        public string FeedbackHeaderText
        {
            get
            {
                // For HandSide.Left the localized left-hand word is placed into the header format
                // string; any other side uses the right-hand word.
                var handSide = Side == HandSide.Left ? _localizationService.GetString("HandViz_Left") : _localizationService.GetString("HandViz_Right");
                return string.Format(_localizationService.GetString("Glove_Feedback_Header"), handSide);
            }
        }

        /// <summary>
        /// Axis gloves and receivers share one picture; any other kind, or no device, shows the Atlas
        /// picture.
        /// </summary>
        public string BaseGloveImagePath =>
            FeedbackDevice?.Kind is DeviceKind.AxisGlove or DeviceKind.AxisReceiver
                ? "avares://Spine/Assets/Images/Axis_Feedback.png"
                : "avares://Spine/Assets/Images/Atlas_Feedback.png";

        /// <summary>
        /// Each read decodes a new bitmap, and the result is null if the asset cannot be loaded.
        /// </summary>
        public IImage? BaseGloveImage => LoadImage(BaseGloveImagePath);

        /// <summary>
        /// Each of these four arrays is indexed by strength level 0 to 3, and index 0 holds the
        /// same image in the play and pause arrays.
        /// </summary>
        private readonly IImage?[] _playBarImages = new IImage?[4];
        private readonly IImage?[] _pauseBarImages = new IImage?[4];
        private readonly IImage?[] _playDotImages = new IImage?[4];
        private readonly IImage?[] _pauseDotImages = new IImage?[4];

        public ObservableCollection<FingerFeedbackItemViewModel> Fingers { get; } = new();

        public ObservableCollection<StrengthOption> StrengthOptions { get; } = new();

        public GloveDeviceFeedbackViewModel(IGloveDeviceActionService gloveDeviceActionService, ILocalizationService localizationService)
        {
            _gloveDeviceActionService = gloveDeviceActionService;
            _localizationService = localizationService;

            // Order matters: BuildFingers passes these image arrays and the StrengthOptions
            // collection to each item by reference, so they must be filled first.
            LoadFeedbackImages();
            BuildStrengthOptions();
            BuildFingers();

            _localizationService.LanguageChanged += OnLanguageChanged;
        }

        public void Initialize(GloveDevice gloveDevice, HandSide side)
        {
            FeedbackDevice = gloveDevice;
            Side = side;

            foreach (var item in Fingers)
            {
                // 재바인딩 시 기존 진동을 멈추고 저장된 세기로 복원
                item.IsPlaying = false;
                // Each finger gets the level saved on the device, so levels persist across
                // rebinding.
                item.Level = GetStoredLevel(gloveDevice, item.Finger);
            }
        }

        private static int GetStoredLevel(GloveDevice device, Finger finger)
        {
            int i = (int)finger;
            int[] levels = device.FeedbackLevels;
            // Example: a five-entry array and Finger.Ring gives levels[(int)Finger.Ring]; an index
            // outside the array falls back to level 0.
            return (i >= 0 && i < levels.Length) ? levels[i] : 0;
        }

        public void Clear()
        {
            foreach (var item in Fingers)
            {
                item.IsPlaying = false;
            }

            if (FeedbackDevice is not null)
            {
                // Skipped when no device was ever bound, so Clear is harmless before Initialize.
                _gloveDeviceActionService.TurnOffAllFingerVibration(FeedbackDevice);
            }
        }

        private void LoadFeedbackImages()
        {
            var barNone = LoadImage("avares://Spine/Assets/Images/Feedback_Bar_Level0.png");
            var dotNone = LoadImage("avares://Spine/Assets/Images/Feedback_Dot_Level0.png");

            // Level 0 uses one image for play and pause because nothing vibrates at that level.
            _playBarImages[0] = _pauseBarImages[0] = barNone;
            _playDotImages[0] = _pauseDotImages[0] = dotNone;

            for (int level = 1; level <= 3; level++)
            {
                _playBarImages[level] = LoadImage($"avares://Spine/Assets/Images/Feedback_PlayBar_Level{level}.png");
                _pauseBarImages[level] = LoadImage($"avares://Spine/Assets/Images/Feedback_PauseBar_Level{level}.png");
                _playDotImages[level] = LoadImage($"avares://Spine/Assets/Images/Feedback_PlayDot_Level{level}.png");
                _pauseDotImages[level] = LoadImage($"avares://Spine/Assets/Images/Feedback_PauseDot_Level{level}.png");
            }

            _playImage = LoadImage("avares://Spine/Assets/Images/Feedback_Play.png");
            _pauseImage = LoadImage("avares://Spine/Assets/Images/Feedback_Pause.png");
        }

        private void BuildStrengthOptions()
        {
            // 세기별 텍스트는 여러 번 만들어지거나 갱신될 수 있으므로
            // 인스턴스를 재사용하여 .Text 만 교체
            string[] texts =
            [
                _localizationService.GetString("Glove_Feedback_Strength_None"),
                _localizationService.GetString("Glove_Feedback_Strength_Weak"),
                _localizationService.GetString("Glove_Feedback_Strength_Medium"),
                _localizationService.GetString("Glove_Feedback_Strength_Strong"),
            ];

            // After the first build the count is four, so a language change only rewrites Text on
            // the existing instances and keeps the items' references valid.
            if (StrengthOptions.Count == texts.Length)
            {
                for (int i = 0; i < texts.Length; i++)
                {
                    StrengthOptions[i].Text = texts[i];
                }

                return;
            }

            StrengthOptions.Clear();

            // Each option's value is its index, so None=0, Weak=1, Medium=2, Strong=3, matching
            // the image array indexes.
            for (int i = 0; i < texts.Length; i++)
            {
                StrengthOptions.Add(new StrengthOption(i, texts[i]));
            }
        }

        private void BuildFingers()
        {
            Fingers.Clear();

            var fingerDefinitions = new[]
            {
                (Finger.Thumb, "Glove_Feedback_Thumb"),
                (Finger.Index, "Glove_Feedback_Index"),
                (Finger.Middle, "Glove_Feedback_Middle"),
                (Finger.Ring, "Glove_Feedback_Ring"),
                (Finger.Pinky, "Glove_Feedback_Pinky"),
            };

            foreach (var (finger, key) in fingerDefinitions)
            {
                // Items receive the shared collection, arrays and icons plus two callbacks that
                // route level changes and play toggles back here.
                Fingers.Add(new FingerFeedbackItemViewModel(
                    finger,
                    _localizationService.GetString(key),
                    StrengthOptions,
                    _playBarImages,
                    _pauseBarImages,
                    _playDotImages,
                    _pauseDotImages,
                    _playImage,
                    _pauseImage,
                    OnFingerLevelChanged,
                    OnFingerTogglePlay));
            }
        }

        private void OnFingerLevelChanged(FingerFeedbackItemViewModel item)
        {
            StoreLevel(item);

            // A stopped finger only records its level; nothing is sent until it plays.
            if (item.IsPlaying)
            {
                ApplyVibration();
            }
        }

        private void StoreLevel(FingerFeedbackItemViewModel item)
        {
            // With no bound device the new level is not stored anywhere.
            int[]? levels = FeedbackDevice?.FeedbackLevels;
            if (levels is null)
            {
                return;
            }

            int i = (int)item.Finger;
            if (i >= 0 && i < levels.Length)
            {
                levels[i] = item.Level;
            }
        }

        private void OnFingerTogglePlay(FingerFeedbackItemViewModel item)
        {
            // Without a device, toggling is ignored so the play state cannot drift from the
            // hardware.
            if (FeedbackDevice is null) return;

            item.IsPlaying = !item.IsPlaying;
            ApplyVibration();
        }

        /// <summary>
        /// Rewrites the strength of every finger on the device's vibration profile, then sends that
        /// whole profile in one command.
        /// </summary>
        private void ApplyVibration()
        {
            var profile = FeedbackDevice?.VibrationProfile;

            if (profile is null) return;

            foreach (var item in Fingers)
            {
                // Example: Index playing at level 2 and all others stopped sets Index to 2 and the
                // other four fingers to 0.
                profile.SetStrength(item.Finger, item.IsPlaying ? item.Level : 0);
            }

            // The returned task is discarded, so the UI does not wait for the send and this method
            // never sees its errors.
            _ = _gloveDeviceActionService.VibrateAsync(FeedbackDevice, GloveDeviceCommandType.Station_Vibrate);
        }

        private void OnLanguageChanged()
        {
            OnPropertyChanged(nameof(FeedbackTitleText));
            OnPropertyChanged(nameof(FeedbackHeaderText));

            BuildStrengthOptions();

            // 손가락 항목은 컬렉션이 교체되지 않으므로 라벨만 직접 갱신
            var fingerKeys = new[]
            {
                "Glove_Feedback_Thumb",
                "Glove_Feedback_Index",
                "Glove_Feedback_Middle",
                "Glove_Feedback_Ring",
                "Glove_Feedback_Pinky",
            };

            // These keys must stay in the same order as in BuildFingers, because labels are
            // matched to items by position.
            for (int i = 0; i < Fingers.Count && i < fingerKeys.Length; i++)
            {
                Fingers[i].Label = _localizationService.GetString(fingerKeys[i]);
            }
        }

        /// <summary>
        /// The header text names the hand, so it and the image bindings are refreshed when the side
        /// changes.
        /// </summary>
        partial void OnSideChanged(HandSide value)
        {
            OnPropertyChanged(nameof(BaseGloveImagePath));
            OnPropertyChanged(nameof(BaseGloveImage));
            OnPropertyChanged(nameof(FeedbackHeaderText));
        }

        /// <summary>
        /// Device kind picks the Axis or Atlas picture, so both image properties are re-notified.
        /// </summary>
        partial void OnFeedbackDeviceChanged(GloveDevice? value)
        {
            OnPropertyChanged(nameof(BaseGloveImagePath));
            OnPropertyChanged(nameof(BaseGloveImage));
        }

        /// <summary>
        /// Returns null for a blank path or when opening or decoding the asset throws, so callers
        /// get no image instead of an exception.
        /// </summary>
        private static IImage? LoadImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                using var stream = AssetLoader.Open(new Uri(path));
                return new Bitmap(stream);
            }
            catch
            {
                return null;
            }
        }
    }
}
