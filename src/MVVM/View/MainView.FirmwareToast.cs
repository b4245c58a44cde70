/*
 * Builds the firmware warning toast for MainView entirely in code and binds it to the inherited
 * DataContext. The toast shows an icon, a title and message, and a close button, with a progress
 * strip underneath. The view model drives visibility, text, dismissal and progress through
 * bindings, so the builder holds no state of its own. Four small helpers each return a brush that
 * overrides the close button's hover and pressed theme colours.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace Spine.MVVM.View;

public partial class MainView : UserControl
{
    private class FirmwareToastBuilder
    {
        /// <summary>
        /// Returns the root Border as object; the Border has no DataContext of its own, so every
        /// binding below resolves against the DataContext it inherits once it is placed in the
        /// tree.
        /// </summary>
        public static object BuildFirmwareToast(IServiceProvider serviceProvider) {
            var toast = new Border
            {
                Width = 500.0,
                CornerRadius = new CornerRadius(10.0, 10.0, 10.0, 10.0),
                Background = new ImmutableSolidColorBrush(4294931712u),
                ClipToBounds = true
            };
            toast.Classes.Add("FirmwareToast");
            // Adds the "Visible" class while IsFirmwareToastVisible is true and removes it when
            // false, so styles can target the FirmwareToast class and show or hide the toast
            // without changing IsVisible.
            toast.BindClass("Visible", new Binding("IsFirmwareToastVisible"), null);

            // Row 0 sizes itself to the content, and row 1 is a fixed-height strip for the
            // progress bar.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(2.0, GridUnitType.Pixel))
                }
            };
            toast.Child = layout;

            // Three columns: the icon and close button take their natural width, and the star
            // column gives the text all remaining width so long titles wrap instead of pushing the
            // button off the toast.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                Margin = new Thickness(16.0, 14.0, 16.0, 14.0)
            };
            Grid.SetRow(content, 0);
            layout.Children.Add(content);

            var icon = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://Spine/Assets/Images/Icon_Warning.png"))),
                Width = 28.0,
                Height = 28.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 12.0, 0.0)
            };
            Grid.SetColumn(icon, 0);
            content.Children.Add(icon);

            var texts = new StackPanel
            {
                Spacing = 3.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(texts, 1);
            content.Children.Add(texts);

            var title = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                FontSize = 13.0,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("FirmwareToastTitle"));
            texts.Children.Add(title);

            var message = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                FontSize = 12.0,
                Opacity = 0.9
            };
            message.Bind(TextBlock.TextProperty, new Binding("FirmwareToastMessage"));
            texts.Children.Add(message);

            // The background 16777215u is 0x00FFFFFF, which has a zero alpha byte, so the button
            // draws only its glyph.
            var closeButton = new Button
            {
                Content = "✕",
                Background = new ImmutableSolidColorBrush(16777215u),
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
                FontSize = 16.0,
                Padding = new Thickness(8.0, 4.0, 8.0, 4.0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
            };
            Grid.SetColumn(closeButton, 2);
            closeButton.Bind(Button.CommandProperty, new Binding("DismissFirmwareToastCommand"));
            // Ordinary Background only covers the resting state; the theme's button template reads
            // these resource keys for hover and pressed, so they are overridden locally to keep
            // those states transparent and change only the glyph colour.
            closeButton.Resources["ButtonBackgroundPointerOver"] = BuildButtonBackgroundPointerOver(serviceProvider);
            closeButton.Resources["ButtonBackgroundPressed"] = BuildButtonBackgroundPressed(serviceProvider);
            closeButton.Resources["ButtonForegroundPointerOver"] = BuildButtonForegroundPointerOver(serviceProvider);
            closeButton.Resources["ButtonForegroundPressed"] = BuildButtonForegroundPressed(serviceProvider);
            content.Children.Add(closeButton);

            var progressBar = new Border
            {
                Height = 3.0,
                Background = new ImmutableSolidColorBrush(uint.MaxValue),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                RenderTransformOrigin = new RelativePoint(0.0, 0.5, RelativeUnit.Relative)
            };
            Grid.SetRow(progressBar, 1);
            var progressScale = new ScaleTransform();
            // ScaleTransform is not a control and has no DataContext, so progressBar is passed as
            // the anchor the binding resolves from. If FirmwareToastProgress is 0.5, ScaleX is 0.5
            // and the bar fills the left half of the toast.
            progressScale.Bind(ScaleTransform.ScaleXProperty, new Binding("FirmwareToastProgress"), progressBar);
            progressBar.RenderTransform = progressScale;
            layout.Children.Add(progressBar);

            return toast;
        }
        /// <summary>
        /// Returns the same transparent 0x00FFFFFF colour as the resting background, so hovering
        /// does not add a fill behind the close glyph.
        /// </summary>
        public static object BuildButtonBackgroundPointerOver(IServiceProvider serviceProvider) {
            return new SolidColorBrush() { Color = Color.FromUInt32(16777215u) };
        }
        public static object BuildButtonBackgroundPressed(IServiceProvider serviceProvider) {
            return new SolidColorBrush() { Color = Color.FromUInt32(16777215u) };
        }
        public static object BuildButtonForegroundPointerOver(IServiceProvider serviceProvider) {
            return new SolidColorBrush() { Color = Color.FromUInt32(4294959282u) };
        }
        public static object BuildButtonForegroundPressed(IServiceProvider serviceProvider) {
            return new SolidColorBrush() { Color = Color.FromUInt32(4294954112u) };
        }
    }
}
