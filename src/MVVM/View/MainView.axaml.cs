using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Spine.Service.Localization;
using System;

namespace Spine.MVVM.View
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// A handler set in populateHandler replaces the default population completely.
        /// </summary>
        private static void PopulateComponent(MainView core)
        {
            if (populateHandler != null)
            {
                populateHandler(core);
                // Returning here keeps Populate from running a second time on the same view.
                return;
            }
            Populate(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), core);
        }

        private partial class MainViewBuilder
        {
            public static object CreateLocalizationSource(IServiceProvider serviceProvider)
            {
                return new LocalizationBindingSource();
            }

            public static object CreateHomeView(IServiceProvider serviceProvider)
            {
                return new HomeView();
            }

            public static object CreateDeviceView(IServiceProvider serviceProvider)
            {
                return new DeviceView();
            }

            public static object CreateDeveloperConsoleView(IServiceProvider serviceProvider)
            {
                return new DeveloperConsoleView();
            }

            public static object CreateSettingView(IServiceProvider serviceProvider)
            {
                return new SettingView();
            }

            public static object CreateSpacedStackPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Template priority lets a local value set later on the panel still override this
                // 8-unit spacing.
                panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Builds one closable notification card. The text column takes the remaining width,
            /// and the Auto column sizes to the close button.
            /// </summary>
            public static object CreateNotifCardBorder(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Classes.Add("NotifCard");

                var grid = new Grid();
                border.Child = grid;
                var columns = new ColumnDefinitions();
                columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
                grid.ColumnDefinitions = columns;

                var text = new TextBlock();
                grid.Children.Add(text);
                Grid.SetColumn(text, 0);
                text.Classes.Add("NotifText");
                // The INPC accessor updates the text whenever the notification text property
                // raises a change.
                text.Bind(TextBlock.TextProperty, new CompiledBindingExtension(
                    new CompiledBindingPathBuilder(1)
                        .Property(CompiledAvaloniaXaml.XamlIlHelpers.NotificationTextPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build()));
                // The 8-unit right margin keeps the text clear of the close button.
                text.Margin = new Thickness(0d, 0d, 8d, 0d);

                var closeButton = new Button();
                grid.Children.Add(closeButton);
                Grid.SetColumn(closeButton, 1);
                closeButton.Classes.Add("NotifCardClose");
                closeButton.Content = "✕";
                // Clicking the button runs the close command bound on the card's source.
                closeButton.Bind(Button.CommandProperty, new CompiledBindingExtension(
                    new CompiledBindingPathBuilder(1)
                        .Property(CompiledAvaloniaXaml.XamlIlHelpers.CloseCommandPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build()));
                // Top alignment keeps the button at the first line when the text grows taller.
                closeButton.VerticalAlignment = VerticalAlignment.Top;

                return border;
            }

            public static object CreateWhiteBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(0xFFFFFF) };
            }

            public static object CreateWhiteOverlayBrush(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(0xFFFFFF) };
            }

            public static object CreateStretchedStackPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
                // Bottom alignment puts the notification cards at the bottom of the screen, 10
                // units apart.
                panel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom, BindingPriority.Template);
                return panel;
            }
        }
    }
}
