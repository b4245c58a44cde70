/*
 * Builds the whole hand-visualization view in code rather than markup. A four-row root grid holds,
 * from top to bottom, a toolbar that changes with the mode, two side-by-side hand panels, a
 * numeric value panel and a collapsible playback bar. A waiting message and a modal popup are
 * layered over those rows. Nearly every text, command and visibility is a binding by property name
 * against the DataContext, which this class does not set. The view's own styles are registered
 * first and drive the playback-bar slide, the switch template and the popup fade. Controls kept in
 * fields are configured inside the Create methods and then registered by name once the tree is
 * built.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace Spine.MVVM.View;

public partial class HandVisualizationView : UserControl
{
    /// <summary>
    /// Field controls like this one get their Name at field initialization, are configured and
    /// parented inside one Create method, and are registered under that Name in
    /// InitializeComponent. Every other control in the tree lives only in local variables.
    /// </summary>
    private readonly Ellipse LeftStatusDot = new() { Name = "LeftStatusDot" };

    private readonly Ellipse RightStatusDot = new() { Name = "RightStatusDot" };

    /// <summary>
    /// Bound two-way to IsSkinnedFbxEnabled and drawn with the SwitchToggle template defined in
    /// AddViewStyles.
    /// </summary>
    private readonly ToggleButton SkinnedFbxToggle = new() { Name = "SkinnedFbxToggle" };

    /// <summary>
    /// Bound two-way to IsRestPoseEnabled, recoloured by the CalibToggle style, and shown only when
    /// IsInternalBuild is true.
    /// </summary>
    private readonly ToggleButton RestPoseToggle = new() { Name = "RestPoseToggle" };

    private readonly Ellipse RecDot = new() { Name = "RecDot" };

    /// <summary>
    /// Left half of the hand area, holding LeftGlControl with LeftDisconnectedOverlay stacked over
    /// it in the same cell.
    /// </summary>
    private readonly Grid LeftPanel = new() { Name = "LeftPanel" };

    private readonly HandGlControl LeftGlControl = new() { Name = "LeftGlControl" };

    /// <summary>
    /// Opaque cover over the left GL control; it starts visible and no binding here changes its
    /// visibility.
    /// </summary>
    private readonly Border LeftDisconnectedOverlay = new() { Name = "LeftDisconnectedOverlay" };

    private readonly Grid RightPanel = new() { Name = "RightPanel" };

    private readonly HandGlControl RightGlControl = new() { Name = "RightGlControl" };

    private readonly Border RightDisconnectedOverlay = new() { Name = "RightDisconnectedOverlay" };

    /// <summary>
    /// The four row containers for finger and pose values start with no children; CreateValuePanel
    /// sets only their spacing.
    /// </summary>
    private readonly StackPanel LeftFingerRows = new() { Name = "LeftFingerRows" };

    private readonly StackPanel LeftPoseRows = new() { Name = "LeftPoseRows" };

    private readonly StackPanel RightFingerRows = new() { Name = "RightFingerRows" };

    private readonly StackPanel RightPoseRows = new() { Name = "RightPoseRows" };

    /// <summary>
    /// Shows PlaybackProgress on a 0 to 1 range; its value binding is one way, so dragging does not
    /// write back through the binding.
    /// </summary>
    private readonly Slider PlaybackSlider = new() { Name = "PlaybackSlider" };

    /// <summary>
    /// The uint is read as ARGB with alpha in the top byte. For example, 0xFF313131 is an opaque
    /// dark grey, while 0x00FFFFFF has alpha 0 and is fully transparent. Each call creates a new
    /// immutable brush.
    /// </summary>
    private static IBrush ColorBrush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Styles are added before the tree is built so they apply as controls attach. Root rows are
    /// toolbar (Auto), hand panels (*), value panel (Auto) and playback bar (Auto). A child added
    /// later draws over earlier ones in the same cell, which is how the waiting panel covers the
    /// hand panels and the popup covers everything. The Create methods parent the field controls,
    /// so this must run once only; a second run would give those controls a second parent.
    /// Registering the fields in a scope attached to this view lets name lookups from the view
    /// resolve to these instances.
    /// </summary>
    private void InitializeComponent()
    {
        Background = ColorBrush(0xFF313131);
        AddViewStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        root.Children.Add(CreateToolbar());
        root.Children.Add(CreateHandPanels());
        root.Children.Add(CreateValuePanel());
        root.Children.Add(CreatePlaybackBar());
        root.Children.Add(CreateWaitingPanel());
        root.Children.Add(CreatePopupOverlay());
        Content = root;

        var nameScope = new NameScope();
        foreach (var control in new Control[]
                 {
                     LeftStatusDot, RightStatusDot, SkinnedFbxToggle, RestPoseToggle, RecDot,
                     LeftPanel, LeftGlControl, LeftDisconnectedOverlay,
                     RightPanel, RightGlControl, RightDisconnectedOverlay,
                     LeftFingerRows, LeftPoseRows, RightFingerRows, RightPoseRows, PlaybackSlider,
                 })
        {
            nameScope.Register(control.Name!, control);
        }
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles go into this view's own collection, so they reach only controls inside it. When two
    /// matching styles set the same property, the one added later wins. That is why each state
    /// style (disabled, Active, checked, visible) is added after the base style it overrides.
    /// </summary>
    private void AddViewStyles()
    {
        // These resource keys are the ones the theme's button template reads for its pointer-over
        // and pressed states, so defining them here recolours those states for RecordBtn buttons
        // only. The setters give the resting look: a transparent background, a grey border and
        // rounded corners.
        Styles.Add(new Style(x => x.OfType<Button>().Class("RecordBtn"))
        {
            Resources =
            {
                ["ButtonBackgroundPointerOver"] = ColorBrush(0xFF3A3A3A),
                ["ButtonBackgroundPressed"] = ColorBrush(0xFF2A2A2A),
                ["ButtonForegroundPointerOver"] = ColorBrush(0xFFFFFFFF),
                ["ButtonForegroundPressed"] = ColorBrush(0xFFCCCCCC),
                ["ButtonBorderBrushPointerOver"] = ColorBrush(0xFF777777),
                ["ButtonBorderBrushPressed"] = ColorBrush(0xFF666666),
            },
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, ColorBrush(0xFFAFAFAF)),
                new Setter(TemplatedControl.BackgroundProperty, ColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, ColorBrush(0xFF555555)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // A button whose bound command cannot execute is disabled, and this style then drops it to
        // 40% opacity.
        Styles.Add(new Style(x => x.OfType<Button>().Class("RecordBtn").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.4) },
        });

        // This is the collapsed state. MaxHeight 0, together with ClipToBounds on the bar, hides
        // the content, opacity 0 hides it visually, and hit-testing off stops the slider and
        // buttons from taking input. IsVisible stays true, so the transitions have something to
        // animate when the Active class toggles.
        Styles.Add(new Style(x => x.OfType<Border>().Class("PlaybackBar"))
        {
            Setters =
            {
                new Setter(Layoutable.MaxHeightProperty, 0d),
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        // Height slides over 250 ms with an ease-out curve while opacity fades
                        // over 200 ms with default easing, so the fade finishes just before the
                        // slide.
                        Property = Layoutable.MaxHeightProperty,
                        Duration = TimeSpan.FromMilliseconds(250),
                        Easing = new CubicEaseOut(),
                    },
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                    },
                }),
            },
        });

        // Applied through BindClass while IsPlaybackMode is true. 110 is a cap rather than a fixed
        // height: the bar takes its natural height up to 110, and anything taller is clipped.
        Styles.Add(new Style(x => x.OfType<Border>().Class("PlaybackBar").Class("Active"))
        {
            Setters =
            {
                new Setter(Layoutable.MaxHeightProperty, 110d),
                new Setter(Visual.OpacityProperty, 1d),
                new Setter(InputElement.IsHitTestVisibleProperty, true),
            },
        });

        // Only theme resource keys are overridden, so the theme's template stays in place.
        // Unchecked is transparent with a grey border, and the checked states are orange, brighter
        // on pointer-over and darker when pressed.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("CalibToggle"))
        {
            Resources =
            {
                ["ToggleButtonBackground"] = ColorBrush(0x00FFFFFF),
                ["ToggleButtonBackgroundPointerOver"] = ColorBrush(0xFF3A3A3A),
                ["ToggleButtonBackgroundPressed"] = ColorBrush(0xFF2A2A2A),
                ["ToggleButtonBorderBrush"] = ColorBrush(0xFF555555),
                ["ToggleButtonBorderBrushPointerOver"] = ColorBrush(0xFF777777),
                ["ToggleButtonBorderBrushPressed"] = ColorBrush(0xFF666666),
                ["ToggleButtonForeground"] = ColorBrush(0xFFAFAFAF),
                ["ToggleButtonForegroundPointerOver"] = ColorBrush(0xFFFFFFFF),
                ["ToggleButtonForegroundPressed"] = ColorBrush(0xFFCCCCCC),
                ["ToggleButtonBackgroundChecked"] = ColorBrush(0xFFFF7500),
                ["ToggleButtonBackgroundCheckedPointerOver"] = ColorBrush(0xFFFF8A20),
                ["ToggleButtonBackgroundCheckedPressed"] = ColorBrush(0xFFE06600),
                ["ToggleButtonBorderBrushChecked"] = ColorBrush(0xFFFF7500),
                ["ToggleButtonBorderBrushCheckedPointerOver"] = ColorBrush(0xFFFF8A20),
                ["ToggleButtonBorderBrushCheckedPressed"] = ColorBrush(0xFFE06600),
                ["ToggleButtonForegroundChecked"] = ColorBrush(0xFFFFFFFF),
                ["ToggleButtonForegroundCheckedPointerOver"] = ColorBrush(0xFFFFFFFF),
                ["ToggleButtonForegroundCheckedPressed"] = ColorBrush(0xFFFFFFFF),
            },
        });

        // Replaces the toggle's template with a track border holding a thumb border. The template
        // has no content presenter, so any Content set on a SwitchToggle is not displayed. The
        // fixed 58 by 30 size matches the track, so the control's bounds are exactly the switch.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("SwitchToggle"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 58d),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.BackgroundProperty, ColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>((toggle, scope) =>
                {
                    // What the styles below change is set with Template priority, as compiled
                    // XAML templates do; a local value would win over those styles.
                    var thumb = new Border
                    {
                        Name = "Thumb",
                        Width = 26,
                        Height = 26,
                        CornerRadius = new CornerRadius(13),
                        Background = ColorBrush(0xFFFFFFFF),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    // With the thumb centred vertically in a 30-high track, (30 − 26) / 2 leaves a
                    // gap of 2 above and below. The left margin of 2 matches that gap in the
                    // unchecked position.
                    thumb.SetValue(Layoutable.MarginProperty, new Thickness(2, 0, 0, 0), BindingPriority.Template);
                    var track = new Border
                    {
                        Name = "Track",
                        Width = 58,
                        Height = 30,
                        CornerRadius = new CornerRadius(15),
                        Child = thumb,
                    };
                    // Grey is the idle, unchecked track colour; the Track styles below replace it
                    // on pointer-over and when checked.
                    track.SetValue(Border.BackgroundProperty, ColorBrush(0xFF4A4A4A), BindingPriority.Template);
                    return track;
                })),
            },
        });

        // Template() steps into the toggle's template and Name("Track") selects the border created
        // there; hovering lightens the track.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("SwitchToggle").Class(":pointerover").Template().OfType<Border>().Name("Track"))
        {
            Setters = { new Setter(Border.BackgroundProperty, ColorBrush(0xFF5A5A5A)) },
        });

        // Added after the pointer-over style, so a checked switch under the pointer stays orange
        // instead of turning light grey.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("SwitchToggle").Class(":checked").Template().OfType<Border>().Name("Track"))
        {
            Setters = { new Setter(Border.BackgroundProperty, ColorBrush(0xFFFF7500)) },
        });

        // A left margin of 30 moves the thumb to the right end: 58 track width minus 26 thumb
        // width minus a 2 right gap gives 30, mirroring the 2 gap on the left when unchecked.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("SwitchToggle").Class(":checked").Template().OfType<Border>().Name("Thumb"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(30, 0, 0, 0)) },
        });

        // A disabled switch fades to 40% opacity, the same as disabled RecordBtn buttons.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("SwitchToggle").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.4) },
        });

        // In the base state the overlay is transparent, ignores input, and fades its opacity over
        // 200 ms. The background's alpha of 0xAA makes it a partial black dim over the view once
        // the overlay is shown.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("PopupOverlay"))
        {
            Setters =
            {
                new Setter(Panel.BackgroundProperty, ColorBrush(0xAA000000)),
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                    },
                }),
            },
        });

        // This style matches only while IsVisible is true, and IsVisible is bound to
        // IsPopupVisible. Showing the overlay therefore fades it from 0 to 1 and makes it take
        // input away from everything beneath. On hiding, IsVisible false takes it out of rendering
        // at once, so the fade plays only when the popup appears.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("PopupOverlay").PropertyEquals(Visual.IsVisibleProperty, true))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d),
                new Setter(InputElement.IsHitTestVisibleProperty, true),
            },
        });

        // Resting state of the popup card: scaled to 80% around its centre and transparent. A
        // render transform leaves layout untouched, so the card keeps its full layout size while
        // it grows.
        Styles.Add(new Style(x => x.OfType<Border>().Class("PopupContent"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.8)")),
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // Scale and opacity both run for 200 ms, the scale with ease-out, so the
                        // card grows from 0.8 to 1 as it fades in.
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                        Easing = new CubicEaseOut(),
                    },
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                    },
                }),
            },
        });

        // The card's state is keyed to the visibility of its ancestor overlay rather than its own,
        // so the single IsPopupVisible flag drives both the dim and the card.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("PopupOverlay").PropertyEquals(Visual.IsVisibleProperty, true).Descendant().OfType<Border>().Class("PopupContent"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Visual.OpacityProperty, 1d),
            },
        });
    }

    /// <summary>
    /// The three toolbars share this grid's single cell, and each shows according to its own bound
    /// flag (IsIdleMode, IsRecording or IsPlaybackMode). If more than one flag were true, they
    /// would overlap. MinHeight 50 keeps the row from collapsing when all three are hidden.
    /// </summary>
    private Grid CreateToolbar()
    {
        var toolbar = new Grid
        {
            [Grid.RowProperty] = 0,
            Background = ColorBrush(0xFF1F1F1F),
            MinHeight = 50,
        };

        toolbar.Children.Add(CreateIdleToolbar());
        toolbar.Children.Add(CreateRecordingToolbar());
        toolbar.Children.Add(CreatePlaybackToolbar());
        return toolbar;
    }

    /// <summary>
    /// The idle toolbar is a five-column grid: the status panel takes the star column, and the four
    /// Auto columns hold render options, calibrate, load and record from left to right. A hidden
    /// control leaves its Auto column at zero width, so hiding REST or the record button simply
    /// closes the gap.
    /// </summary>
    private Border CreateIdleToolbar()
    {
        // Both status dots start neutral grey; no binding on their fill is set here.
        LeftStatusDot.Width = 10;
        LeftStatusDot.Height = 10;
        LeftStatusDot.Fill = ColorBrush(0xFF555555);
        LeftStatusDot.VerticalAlignment = VerticalAlignment.Center;

        RightStatusDot.Width = 10;
        RightStatusDot.Height = 10;
        RightStatusDot.Fill = ColorBrush(0xFF555555);
        RightStatusDot.VerticalAlignment = VerticalAlignment.Center;

        // Left and right status groups sit 20 apart, each pairing its dot with bound text. The
        // StatusMessage text after them is hidden while the message is null or empty.
        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        LeftStatusDot,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("LeftHandStatusText"),
                            Foreground = ColorBrush(0xFF909090),
                            FontSize = 13,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        RightStatusDot,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("RightHandStatusText"),
                            Foreground = ColorBrush(0xFF909090),
                            FontSize = 13,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                    Foreground = ColorBrush(0xFFFF7500),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Visual.IsVisibleProperty] = new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                },
            },
        };

        // The SwitchToggle class gives this toggle the pill template, and the two-way binding
        // writes the user's choice back to IsSkinnedFbxEnabled.
        SkinnedFbxToggle.Classes.Add("SwitchToggle");
        // With three-state off, clicks only move between checked and unchecked and never produce
        // the indeterminate state.
        SkinnedFbxToggle.IsThreeState = false;
        SkinnedFbxToggle[!ToggleButton.IsCheckedProperty] = new Binding("IsSkinnedFbxEnabled") { Mode = BindingMode.TwoWay };
        ToolTip.SetTip(SkinnedFbxToggle, "스킨 FBX 손 렌더");

        // CalibToggle keeps the theme template and only recolours it, so the REST text is
        // displayed, unlike content on the switch above.
        RestPoseToggle.Classes.Add("CalibToggle");
        RestPoseToggle.Content = "REST";
        RestPoseToggle.MinWidth = 48;
        RestPoseToggle.Padding = new Thickness(8, 4, 8, 4);
        RestPoseToggle.IsThreeState = false;
        // Shown only when IsInternalBuild is true; the checked binding on the next line stays
        // attached either way.
        RestPoseToggle[!Visual.IsVisibleProperty] = new Binding("IsInternalBuild");
        RestPoseToggle[!ToggleButton.IsCheckedProperty] = new Binding("IsRestPoseEnabled") { Mode = BindingMode.TwoWay };
        ToolTip.SetTip(RestPoseToggle, "기본 손 자세 보기 — 모든 관절 쿼터니언이 (0,0,0,1)일 때의 자세를 고정 표시한다(Internal)");

        // Column 1 of the toolbar grid; the right margin of 16 separates the render options from
        // the calibrate button.
        var renderOptions = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "FBX",
                    Foreground = ColorBrush(0xFF909090),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                SkinnedFbxToggle,
                RestPoseToggle,
            },
        };

        // Both command and label come from the view model. The button's enabled state follows the
        // command's CanExecute, and the RecordBtn disabled style dims it.
        var calibrateButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            [!Button.CommandProperty] = new Binding("CalibrateCommand"),
            [!ContentControl.ContentProperty] = new Binding("CalibrateButtonText"),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        calibrateButton.Classes.Add("RecordBtn");

        // Same shape as the calibrate button, one column further right, bound to the
        // recording-load command and label.
        var loadButton = new Button
        {
            [Grid.ColumnProperty] = 3,
            [!Button.CommandProperty] = new Binding("LoadRecordingCommand"),
            [!ContentControl.ContentProperty] = new Binding("LoadRecordingButtonText"),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        loadButton.Classes.Add("RecordBtn");

        // Unlike its neighbours, this button is hidden rather than disabled when CanStartRecording
        // is false. Its content is a red dot plus bound text instead of a bound label.
        var recordButton = new Button
        {
            [Grid.ColumnProperty] = 4,
            [!Button.CommandProperty] = new Binding("StartRecordingCommand"),
            [!Visual.IsVisibleProperty] = new Binding("CanStartRecording"),
            Padding = new Thickness(14, 6, 14, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    new Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        Fill = ColorBrush(0xFFFF4444),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("RecordButtonText"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        recordButton.Classes.Add("RecordBtn");

        // The whole idle bar shows only while IsIdleMode is true; padding of 20 on each side
        // insets it from the window edges.
        return new Border
        {
            Padding = new Thickness(20, 0, 20, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsIdleMode"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
                Children = { statusPanel, renderOptions, calibrateButton, loadButton, recordButton },
            },
        };
    }

    /// <summary>
    /// Builds the bar shown while IsRecording is true. The REC indicator and running time sit on
    /// the left, and the star middle column pushes the stop button to the right edge.
    /// </summary>
    private Border CreateRecordingToolbar()
    {
        // Only size and red fill are set on RecDot here.
        RecDot.Width = 12;
        RecDot.Height = 12;
        RecDot.Fill = ColorBrush(0xFFFF3333);
        RecDot.VerticalAlignment = VerticalAlignment.Center;

        // The font list is tried in order, ending in any monospace font. Fixed-width digits keep
        // the time text from changing width as it counts.
        var recordingInfo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                RecDot,
                new TextBlock
                {
                    Text = "REC",
                    Foreground = ColorBrush(0xFFFF3333),
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("RecordingTimeText"),
                    Foreground = ColorBrush(0xFFFFFFFF),
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // Column 2 of the Auto,*,Auto grid puts the stop button at the far right; its square icon
        // and bound text mirror the record button's layout.
        var stopButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            [!Button.CommandProperty] = new Binding("StopRecordingCommand"),
            Padding = new Thickness(14, 6, 14, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    new Rectangle
                    {
                        Width = 8,
                        Height = 8,
                        Fill = ColorBrush(0xFFFFFFFF),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("StopRecordingButtonText"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        stopButton.Classes.Add("RecordBtn");

        // Visible only while IsRecording is true, with the same padding of 20 as the idle bar.
        return new Border
        {
            Padding = new Thickness(20, 0, 20, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsRecording"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { recordingInfo, stopButton },
            },
        };
    }

    /// <summary>
    /// Builds the bar shown while IsPlaybackMode is true: the loaded file name in green on the left
    /// and actions on the right. The same flag drives the playback bar's Active class, so this top
    /// bar and the bottom slider appear together.
    /// </summary>
    private Border CreatePlaybackToolbar()
    {
        var fileInfo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = ColorBrush(0xFF4CAF50),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PlaybackFileName"),
                    Foreground = ColorBrush(0xFF4CAF50),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // Export is offered only when IsInternalBuild is true.
        var exportButton = new Button
        {
            [!Button.CommandProperty] = new Binding("ExportPlaybackCommand"),
            [!ContentControl.ContentProperty] = new Binding("ExportPlaybackButtonText"),
            [!Visual.IsVisibleProperty] = new Binding("IsInternalBuild"),
            Padding = new Thickness(12, 6, 12, 6),
        };
        exportButton.Classes.Add("RecordBtn");

        // Open and close use the same padding as export, so the three action buttons line up in
        // height.
        var openButton = new Button
        {
            [!Button.CommandProperty] = new Binding("OpenPlaybackFileCommand"),
            [!ContentControl.ContentProperty] = new Binding("OpenPlaybackFileButtonText"),
            Padding = new Thickness(12, 6, 12, 6),
        };
        openButton.Classes.Add("RecordBtn");

        var closeButton = new Button
        {
            [!Button.CommandProperty] = new Binding("ClosePlaybackCommand"),
            [!ContentControl.ContentProperty] = new Binding("ClosePlaybackButtonText"),
            Padding = new Thickness(12, 6, 12, 6),
        };
        closeButton.Classes.Add("RecordBtn");

        // Column 2 is Auto, so the actions panel sizes to its content. When PlaybackInfoText is
        // null or empty, its text is hidden and the panel shrinks to just the buttons.
        var actions = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PlaybackInfoText"),
                    Foreground = ColorBrush(0xFF90CAF9),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Visual.IsVisibleProperty] = new Binding("PlaybackInfoText") { Converter = StringConverters.IsNotNullOrEmpty },
                },
                exportButton,
                openButton,
                closeButton,
            },
        };

        return new Border
        {
            Padding = new Thickness(20, 0, 20, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsPlaybackMode"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { fileInfo, actions },
            },
        };
    }

    /// <summary>
    /// Splits row 1 into equal left and right halves with a 1-pixel divider column between them.
    /// Each half stacks its GL control and a disconnected cover in the same cell.
    /// </summary>
    private Grid CreateHandPanels()
    {
        LeftPanel[Grid.ColumnProperty] = 0;
        // A transparent brush, unlike no brush, makes the whole panel area respond to pointer hit
        // tests even where no child draws.
        LeftPanel.Background = ColorBrush(0x00FFFFFF);
        // The opaque background hides the GL control completely while the cover is visible.
        LeftDisconnectedOverlay.Background = ColorBrush(0xFF1A1A1A);
        // Pointer input passes through the cover to the control beneath, even while the cover is
        // shown.
        LeftDisconnectedOverlay.IsHitTestVisible = false;
        // Starts shown; nothing in this method binds or changes it afterwards.
        LeftDisconnectedOverlay.IsVisible = true;
        LeftDisconnectedOverlay.Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LeftDisconnectedText"),
            Foreground = ColorBrush(0xFF555555),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Order matters here: the cover is added second so it draws above the GL control.
        LeftPanel.Children.Add(LeftGlControl);
        LeftPanel.Children.Add(LeftDisconnectedOverlay);

        // Column 2, because column 1 of the hand grid is the 1-pixel divider.
        RightPanel[Grid.ColumnProperty] = 2;
        RightPanel.Background = ColorBrush(0x00FFFFFF);
        RightDisconnectedOverlay.Background = ColorBrush(0xFF1A1A1A);
        RightDisconnectedOverlay.IsHitTestVisible = false;
        RightDisconnectedOverlay.IsVisible = true;
        RightDisconnectedOverlay.Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("RightDisconnectedText"),
            Foreground = ColorBrush(0xFF555555),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        RightPanel.Children.Add(RightGlControl);
        RightPanel.Children.Add(RightDisconnectedOverlay);

        return new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*,1,*"),
            Children =
            {
                LeftPanel,
                new Rectangle
                {
                    [Grid.ColumnProperty] = 1,
                    Fill = ColorBrush(0xFF333333),
                },
                RightPanel,
            },
        };
    }

    /// <summary>
    /// Builds the numeric readout row under the hand views, mirroring their layout: left values in
    /// column 0, divider in 1, right values in 2. Both sides bind the same header texts, and only
    /// the row containers differ per hand.
    /// </summary>
    private Border CreateValuePanel()
    {
        // Row containers start empty; only their spacing is set here, matching the spacing of the
        // column stacks.
        LeftFingerRows.Spacing = 3;
        LeftPoseRows.Spacing = 3;
        RightFingerRows.Spacing = 3;
        RightPoseRows.Spacing = 3;

        var leftValues = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Spacing = 3,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("FingerHeaderText"),
                    Foreground = ColorBrush(0xFF555555),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 1),
                },
                LeftFingerRows,
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PoseHeaderText"),
                    Foreground = ColorBrush(0xFF555555),
                    FontSize = 11,
                    Margin = new Thickness(0, 6, 0, 1),
                },
                LeftPoseRows,
            },
        };

        // The left margin of 12 keeps the right column's text clear of the divider.
        var rightValues = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Spacing = 3,
            Margin = new Thickness(12, 0, 0, 0),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("FingerHeaderText"),
                    Foreground = ColorBrush(0xFF555555),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 1),
                },
                RightFingerRows,
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PoseHeaderText"),
                    Foreground = ColorBrush(0xFF555555),
                    FontSize = 11,
                    Margin = new Thickness(0, 6, 0, 1),
                },
                RightPoseRows,
            },
        };

        // Row 2 is Auto, so when IsValuePanelVisible is false the panel collapses to zero height
        // and the hand panels take the space.
        return new Border
        {
            [Grid.RowProperty] = 2,
            Background = ColorBrush(0xFF1A1A1A),
            Padding = new Thickness(12, 10, 12, 10),
            [!Visual.IsVisibleProperty] = new Binding("IsValuePanelVisible"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,1,*"),
                Children =
                {
                    leftValues,
                    new Rectangle
                    {
                        [Grid.ColumnProperty] = 1,
                        Fill = ColorBrush(0xFF2A2A2A),
                    },
                    rightValues,
                },
            },
        };
    }

    /// <summary>
    /// Builds the bottom bar: a full-width slider on top, and below it time text on the left with
    /// step and play buttons centred. Whether the bar shows comes from the PlaybackBar and Active
    /// styles, not from an IsVisible binding.
    /// </summary>
    private Border CreatePlaybackBar()
    {
        PlaybackSlider[Grid.RowProperty] = 0;
        // A range of 0 to 1 means PlaybackProgress is a fraction of the recording; for example,
        // 0.25 puts the thumb a quarter of the way along.
        PlaybackSlider.Minimum = 0;
        PlaybackSlider.Maximum = 1;
        // With OneWay, the slider follows playback but never pushes its value back through the
        // binding, so seeking goes through the pointer-release handler.
        PlaybackSlider[!RangeBase.ValueProperty] = new Binding("PlaybackProgress") { Mode = BindingMode.OneWay };
        PlaybackSlider.Margin = new Thickness(0, 0, 0, 6);
        // handledEventsToo lets the handler run even after the slider's own drag and click
        // handling has marked the release as handled. Direct and Bubble cover releases raised on
        // the slider and on its inner parts.
        PlaybackSlider.AddHandler(PointerReleasedEvent, PlaybackSlider_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);

        var timeInfo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PlaybackCurrentTimeText"),
                    Foreground = ColorBrush(0xFFFFFFFF),
                    FontSize = 12,
                    FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                },
                new TextBlock
                {
                    Text = " / ",
                    Foreground = ColorBrush(0xFF555555),
                    FontSize = 12,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PlaybackTotalTimeText"),
                    Foreground = ColorBrush(0xFF777777),
                    FontSize = 12,
                    FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                },
            },
        };

        // The step buttons share a fixed 58 by 28 size, so the play button stays in the middle of
        // the group.
        var stepBackButton = new Button
        {
            [!Button.CommandProperty] = new Binding("StepBackwardCommand"),
            Width = 58,
            Height = 28,
            FontSize = 11,
            [!ContentControl.ContentProperty] = new Binding("StepBackwardText"),
        };
        stepBackButton.Classes.Add("RecordBtn");

        var playPauseButton = new Button
        {
            [!Button.CommandProperty] = new Binding("TogglePlayPauseCommand"),
            Width = 42,
            Height = 28,
            FontSize = 14,
            [!ContentControl.ContentProperty] = new Binding("PlayPauseIcon"),
        };
        playPauseButton.Classes.Add("RecordBtn");

        var stepForwardButton = new Button
        {
            [!Button.CommandProperty] = new Binding("StepForwardCommand"),
            Width = 58,
            Height = 28,
            FontSize = 11,
            [!ContentControl.ContentProperty] = new Binding("StepForwardText"),
        };
        stepForwardButton.Classes.Add("RecordBtn");

        // This group sits in the Auto middle column between two equal star columns, so it stays
        // centred in the bar however wide the time text in column 0 is, as long as that text fits
        // its half.
        var controls = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { stepBackButton, playPauseButton, stepForwardButton },
        };

        // ClipToBounds hides whatever does not fit while MaxHeight animates between 0 and 110.
        var playbackBar = new Border
        {
            [Grid.RowProperty] = 3,
            Background = ColorBrush(0xFF141414),
            ClipToBounds = true,
            Child = new Grid
            {
                Margin = new Thickness(16, 10, 16, 10),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    PlaybackSlider,
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                        Children = { timeInfo, controls },
                    },
                },
            },
        };
        // Adds the class that the collapsed base style targets.
        playbackBar.Classes.Add("PlaybackBar");
        // BindClass adds Active while IsPlaybackMode is true and removes it otherwise. That
        // switches between the collapsed and expanded styles and starts their transitions.
        playbackBar.BindClass("Active", new Binding("IsPlaybackMode"), null);
        return playbackBar;
    }

    /// <summary>
    /// Shows the waiting message while IsAnyHandConnected is false. It sits in row 1 and is added
    /// after the hand panels, so it draws over their middle. As a centred stack panel, its opaque
    /// background covers only its own bounds, not the whole row.
    /// </summary>
    private StackPanel CreateWaitingPanel()
    {
        return new StackPanel
        {
            [Grid.RowProperty] = 1,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12,
            Background = ColorBrush(0xFF313131),
            [!Visual.IsVisibleProperty] = new Binding("IsAnyHandConnected") { Converter = BoolConverters.Not },
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("WaitingMessage"),
                    Foreground = ColorBrush(0xFF909090),
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
    }

    /// <summary>
    /// Builds a modal confirmation dialog whose message, button labels and commands all come from
    /// the view model. The overlay sets RowSpan 4 without a row, so it starts in row 0 and covers
    /// all four rows. Because it is added last, it draws above everything else.
    /// </summary>
    private Grid CreatePopupOverlay()
    {
        // Resources set on the button itself override the theme keys for this button only, giving
        // grey hover and press shades.
        var cancelButton = new Button
        {
            [Grid.ColumnProperty] = 0,
            [!ContentControl.ContentProperty] = new Binding("PopupCancelText"),
            [!Button.CommandProperty] = new Binding("PopupCancelCommand"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = ColorBrush(0xFF595959),
            Foreground = ColorBrush(0xFFC2C0C6),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 10, 0, 10),
            Resources =
            {
                ["ButtonBackgroundPointerOver"] = ColorBrush(0xFF666666),
                ["ButtonBackgroundPressed"] = ColorBrush(0xFF4A4A4A),
                ["ButtonForegroundPointerOver"] = ColorBrush(0xFFFFFFFF),
                ["ButtonForegroundPressed"] = ColorBrush(0xFFC2C0C6),
            },
        };

        // Same override as the cancel button, but in orange with bold text, matching the checked
        // toggle colours.
        var confirmButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            [!ContentControl.ContentProperty] = new Binding("PopupConfirmText"),
            [!Button.CommandProperty] = new Binding("PopupConfirmCommand"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = ColorBrush(0xFFFF7500),
            Foreground = ColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 10, 0, 10),
            Resources =
            {
                ["ButtonBackgroundPointerOver"] = ColorBrush(0xFFFF8A20),
                ["ButtonBackgroundPressed"] = ColorBrush(0xFFE06600),
                ["ButtonForegroundPointerOver"] = ColorBrush(0xFFFFFFFF),
                ["ButtonForegroundPressed"] = ColorBrush(0xFFFFFFFF),
            },
        };

        // Width 320 less 30 padding on each side leaves 260 for content. The two star columns with
        // 10 spacing then give each button (260 − 10) / 2 = 125.
        var popupContent = new Border
        {
            Background = ColorBrush(0xFF2D2D2D),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(30),
            Width = 320,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 4 20 0 #66000000"),
            Child = new StackPanel
            {
                Spacing = 25,
                Children =
                {
                    new TextBlock
                    {
                        // Wrapping keeps long messages inside the fixed card width; the card grows
                        // taller instead of wider.
                        [!TextBlock.TextProperty] = new Binding("PopupMessage"),
                        Foreground = ColorBrush(0xFFFFFFFF),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize = 16,
                        FontWeight = FontWeight.Medium,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        ColumnSpacing = 10,
                        Children = { cancelButton, confirmButton },
                    },
                },
            },
        };
        // The PopupContent class connects the card to the scale and fade styles keyed on the
        // overlay's visibility.
        popupContent.Classes.Add("PopupContent");

        var overlay = new Grid
        {
            [Grid.RowSpanProperty] = 4,
            [!Visual.IsVisibleProperty] = new Binding("IsPopupVisible"),
            Children = { popupContent },
        };
        // The PopupOverlay class supplies the dim background, the fade-in, and input blocking
        // while visible.
        overlay.Classes.Add("PopupOverlay");
        return overlay;
    }
}
