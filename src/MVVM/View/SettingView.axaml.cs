using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Input;
using Spine.MVVM.Models;
using Spine.MVVM.ViewModels;

namespace Spine.MVVM.View;

public partial class SettingView : UserControl
{
    public SettingView()
    {
        InitializeComponent();
    }

    private partial class XamlBuilders
    {
        /// <summary>
        /// Each call returns a new brush, so no two users share one instance.
        /// </summary>
        public static object BuildDarkGrayBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFF505050) };
        }

        public static object BuildWhiteBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildGrayBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFF454545) };
        }

        public static object BuildWhiteBrush4(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        /// <summary>
        /// Builds the switch as a pill-shaped Track holding one round Thumb. The thumb's slide
        /// comes only from its left margin: 58 wide minus 3 padding per side leaves 52, minus the
        /// 24 thumb leaves 28. A left margin of 0 puts it at the off end and 28 at the on end (3 +
        /// 28 + 24 + 3 = 58).
        /// </summary>
        public static object BuildTrackBorder(IServiceProvider serviceProvider)
        {
            // With no name scope, both borders are still built but are not registered, so lookups
            // by "Track" or "Thumb" will not find them.
            var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

            var track = new Border();
            track.BeginInit();
            track.Name = "Track";
            nameScope?.Register("Track", track);
            // Every value is set at Template priority, so a style setter can override it. A
            // changed Background or Margin then runs the transitions below instead of jumping.
            track.SetValue(Layoutable.WidthProperty, 58d, BindingPriority.Template);
            // Height 30 minus 3 padding top and bottom leaves exactly 24, the thumb's height.
            // Changing either size breaks the fit.
            track.SetValue(Layoutable.HeightProperty, 30d, BindingPriority.Template);
            // A radius of half the height (15 of 30) gives fully round ends. The thumb's 12 of 24
            // likewise makes it a circle.
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(15d), BindingPriority.Template);
            track.SetValue(Border.BackgroundProperty, (IBrush)new ImmutableSolidColorBrush(0xFF4A4A4A), BindingPriority.Template);
            track.SetValue(Decorator.PaddingProperty, new Thickness(3d), BindingPriority.Template);
            // Animates only Background over 180 ms. Changes to other properties still apply at
            // once.
            track.SetValue(Animatable.TransitionsProperty, new Transitions
            {
                new BrushTransition
                {
                    Property = Border.BackgroundProperty,
                    Duration = TimeSpan.FromMilliseconds(180)
                }
            }, BindingPriority.Template);

            var thumb = new Border();
            thumb.BeginInit();
            track.Child = thumb;
            thumb.Name = "Thumb";
            nameScope?.Register("Thumb", thumb);
            thumb.SetValue(Layoutable.WidthProperty, 24d, BindingPriority.Template);
            thumb.SetValue(Layoutable.HeightProperty, 24d, BindingPriority.Template);
            thumb.SetValue(Border.CornerRadiusProperty, new CornerRadius(12d), BindingPriority.Template);
            thumb.SetValue(Border.BackgroundProperty, (IBrush)new ImmutableSolidColorBrush(0xFFFFFFFF), BindingPriority.Template);
            // Left alignment makes the margin an offset from the left edge. Otherwise the
            // fixed-width thumb would be centred and a margin would not move it to either end.
            thumb.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
            thumb.SetValue(Layoutable.MarginProperty, new Thickness(0d), BindingPriority.Template);
            // Matches the 180 ms of the track, so the slide and the colour fade finish together.
            thumb.SetValue(Animatable.TransitionsProperty, new Transitions
            {
                new ThicknessTransition
                {
                    Property = Layoutable.MarginProperty,
                    Duration = TimeSpan.FromMilliseconds(180)
                }
            }, BindingPriority.Template);
            // The inner border ends initialisation before the outer one, mirroring the order of
            // BeginInit.
            thumb.EndInit();

            track.EndInit();
            return track;
        }

        public static object BuildOrangeBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFA500) };
        }

        public static object BuildDarkOrangeBrush(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFF8C00) };
        }

        public static object BuildWhiteBrush8(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildWhiteBrush9(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        /// <summary>
        /// Alpha is 0 but RGB stays white, so it differs from the white brushes only in alpha.
        /// </summary>
        public static object BuildTransparentWhiteBrush10(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildTransparentWhiteBrush11(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildWhiteBrush12(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush13(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        public static object BuildWhiteBrush14(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush15(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        public static object BuildTransparentWhiteBrush16(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildTransparentWhiteBrush17(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildWhiteBrush18(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush19(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        public static object BuildWhiteBrush20(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush21(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        public static object BuildTransparentWhiteBrush22(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildTransparentWhiteBrush23(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildWhiteBrush24(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush25(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        public static object BuildWhiteBrush26(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush27(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        public static object BuildTransparentWhiteBrush28(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildTransparentWhiteBrush29(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
        }

        public static object BuildWhiteBrush30(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush31(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        public static object BuildWhiteBrush32(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
        }

        public static object BuildLightGrayBrush33(IServiceProvider serviceProvider)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFCCCCCC) };
        }

        /// <summary>
        /// The 32 spacing goes only between children, not before the first or after the last. Left
        /// alignment keeps the row at its natural width instead of stretching.
        /// </summary>
        public static object BuildHorizontalStackPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.BeginInit();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 32d, BindingPriority.Template);
            panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
            panel.EndInit();
            return panel;
        }
    }
}
