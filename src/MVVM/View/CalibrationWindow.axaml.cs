/*
 * Code-behind for a borderless calibration popup. It maps Enter and Space to the
 * CalibrationViewModel's commands, keeps one subscription to the current view model's RequestClose
 * so the view model can close the window, and stops the view model when the window closes. On
 * opening it adds the popup's Shown class and, on Windows, asks DWM for no border colour. The
 * other handlers drag the window, close it, or open a guide video through the app's URL opener
 * service.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Spine.MVVM.ViewModel;
using Spine.Service;

namespace Spine.MVVM.View;

public partial class CalibrationWindow : Window
{
    private CalibrationViewModel? _vm;

    private const int DWMWA_BORDER_COLOR = 34;

    public CalibrationWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        Closing += OnClosing;
        DataContextChanged += OnDataContextChanged;
        // Tunnel routing gives the window Enter and Space before any focused child control, and
        // marking them handled keeps them from reaching that control.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnPreviewKeyUp, RoutingStrategies.Tunnel);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null)
            return;

        switch (e.Key)
        {
            case Key.Enter:
                // Enter only advances when idle or when Next is enabled, but the key is swallowed
                // either way.
                if (_vm.IsIdle || _vm.IsNextEnabled)
                {
                    if (_vm.NextCommand.CanExecute(null))
                        _vm.NextCommand.Execute(null);
                }
                e.Handled = true;
                break;
            case Key.Space:
                if (_vm.IsStartButtonVisible)
                {
                    if (_vm.StartCaptureCommand.CanExecute(null))
                        _vm.StartCaptureCommand.Execute(null);
                }
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Key-up is swallowed for the same keys, so controls never get the release of a key the window
    /// already acted on.
    /// </summary>
    private void OnPreviewKeyUp(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            case Key.Space:
                e.Handled = true;
                break;
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Posting at Render priority adds the class in a later dispatcher pass instead of inside
        // the Opened handler.
        Dispatcher.UIThread.Post(() =>
        {
            this.FindControl<Border>("PopupRoot")?.Classes.Add("Shown");
        }, DispatcherPriority.Render);
        RemoveWindowsSystemBorder();
    }

    private void RemoveWindowsSystemBorder()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
                return;

            int none = unchecked((int)0xFFFFFFFE); // DWMWA_COLOR_NONE

            DwmSetWindowAttribute(
                hwnd,
                DWMWA_BORDER_COLOR,
                ref none,
                sizeof(int));
        }
        catch
        {
            // Windows 10 等預期情況或 dwmapi.dll 不可用，忽略
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attr,
        ref int attrValue,
        int attrSize);

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribing the previous view model first keeps an old one from closing this window
        // after DataContext changes.
        if (_vm is not null)
            _vm.RequestClose -= OnRequestClose;

        _vm = DataContext as CalibrationViewModel;

        if (_vm is not null)
            _vm.RequestClose += OnRequestClose;
    }

    private void OnRequestClose()
    {
        Close();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // This runs however closing starts: RequestClose, the close button or the system.
        if (DataContext is CalibrationViewModel vm)
            vm.Stop();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnGuideVideoClick(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is App { Services: not null } app)
            app.Services.GetRequiredService<IUrlOpenerService>().Open("https://www.youtube.com/watch?v=VZdkUaLeskU");
    }

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
