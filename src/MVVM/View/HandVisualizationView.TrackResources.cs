/*
 * Builds, on request, the parts and brushes of a switch-like track: an outer rounded Border with a
 * smaller rounded Border inside it, plus a set of solid-color brushes. Every method takes a
 * service provider and returns a new object on each call, so no instance is shared between uses.
 * Only the template builder reads the provider, to register its two parts by name. All template
 * properties are set at Template priority, so local values set on a part still take precedence.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace Spine.MVVM.View
{
    public partial class HandVisualizationView : UserControl
    {
        /// <summary>
        /// Groups static builder methods with the same shape, taking an IServiceProvider and
        /// returning object.
        /// </summary>
        private class TrackResourceFactory
        {
            public static object BuildTrackTemplate(IServiceProvider serviceProvider)
            {
                // If no provider or no name scope is available, the parts are still built but are
                // not registered, so lookups by name will not find them.
                INameScope nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                var track = new Border();
                track.Name = "Track";
                nameScope?.Register("Track", track);
                // The inner area is 58 − 2×3 = 52 wide by 30 − 2×3 = 24 high, which exactly fits
                // the 24×24 thumb and leaves 28 units of horizontal room.
                track.SetValue(Layoutable.WidthProperty, 58d, BindingPriority.Template);
                track.SetValue(Layoutable.HeightProperty, 30d, BindingPriority.Template);
                // A radius of 15 is half the 30 height, so both ends of the track are fully
                // rounded.
                track.SetValue(Border.CornerRadiusProperty, new CornerRadius(15), BindingPriority.Template);
                track.SetValue(Border.BackgroundProperty, (IBrush)new ImmutableSolidColorBrush(0xFF4A4A4A), BindingPriority.Template);
                track.SetValue(Decorator.PaddingProperty, new Thickness(3), BindingPriority.Template);
                // A change of the track background fades over 180 ms instead of switching
                // instantly.
                track.SetValue(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = Border.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(180)
                    }
                }, BindingPriority.Template);

                var thumb = new Border();
                track.Child = thumb;
                thumb.Name = "Thumb";
                nameScope?.Register("Thumb", thumb);
                thumb.SetValue(Layoutable.WidthProperty, 24d, BindingPriority.Template);
                thumb.SetValue(Layoutable.HeightProperty, 24d, BindingPriority.Template);
                // A radius of 12 is half the 24 size, which makes the thumb a circle.
                thumb.SetValue(Border.CornerRadiusProperty, new CornerRadius(12), BindingPriority.Template);
                thumb.SetValue(Border.BackgroundProperty, (IBrush)new ImmutableSolidColorBrush(0xFFFFFFFF), BindingPriority.Template);
                // Left alignment with zero margin places the thumb at the left edge of the padded
                // area, so a change in the left margin is what moves it.
                thumb.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                thumb.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);
                // Margin changes animate over 180 ms, so the thumb slides rather than jumping.
                thumb.SetValue(Animatable.TransitionsProperty, new Transitions
                {
                    new ThicknessTransition
                    {
                        Property = Layoutable.MarginProperty,
                        Duration = TimeSpan.FromMilliseconds(180)
                    }
                }, BindingPriority.Template);

                // The thumb is reached through the track's Child and through the name scope.
                return track;
            }

            /// <summary>
            /// None of the brush builders use the provider, and each returns a new mutable brush on
            /// every call.
            /// </summary>
            public static object BuildFirstSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF787878) };
            }

            public static object BuildSecondSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF6A6A6A) };
            }

            public static object BuildWhiteSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
            }

            public static object BuildThirdSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFC2C0C6) };
            }

            public static object BuildFourthSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFA500) };
            }

            public static object BuildFifthSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFF8C00) };
            }

            /// <summary>
            /// Gives the same color value as BuildWhiteSolidBrush and BuildSeventhSolidBrush, but
            /// as a separate instance.
            /// </summary>
            public static object BuildSixthSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
            }

            public static object BuildSeventhSolidBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFF) };
            }
        }
    }
}
