/*
 * Window code-behind. Pressing the left button on the drag strip moves the window, and
 * AnimateToSize resizes it in ten steps of 15 ms each.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Spine.MVVM.View;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void DragStrip_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Grows or shrinks the window in small steps around its centre, kept inside the screen's
    /// working area. Before the window is shown only the size is set.
    /// </summary>
    public async Task AnimateToSize(double width, double height)
    {
        if (!IsVisible)
        {
            Width = width;
            Height = height;
            return;
        }

        const int steps = 10;
        double startWidth = Width, startHeight = Height;
        // The centre is taken once from the starting geometry, so every step grows or shrinks the
        // window about the same point.
        var centre = new PixelPoint(Position.X + (int)(startWidth / 2), Position.Y + (int)(startHeight / 2));
        var area = Screens.ScreenFromWindow(this)?.WorkingArea;
        for (int i = 1; i <= steps; i++)
        {
            // The steps are linear: going from 400 to 800 wide, step 1 sets 440 and step 10 sets
            // exactly 800.
            Width = startWidth + (width - startWidth) * i / steps;
            Height = startHeight + (height - startHeight) * i / steps;
            var x = centre.X - (int)(Width / 2);
            var y = centre.Y - (int)(Height / 2);
            if (area is { } a)
            {
                // Math.Max keeps the upper bound at least equal to the lower one, because
                // Math.Clamp throws when max is below min, which happens when the window is wider
                // or taller than the working area.
                x = Math.Clamp(x, a.X, Math.Max(a.X, a.Right - (int)Width));
                y = Math.Clamp(y, a.Y, Math.Max(a.Y, a.Bottom - (int)Height));
            }

            Position = new PixelPoint(x, y);
            await Task.Delay(15);
        }
    }
}
