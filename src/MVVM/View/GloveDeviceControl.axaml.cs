/*
 * Opens calibration for this control's glove: it resolves a CalibrationViewModel from the app
 * services, starts it for the glove's side, and shows the window modally over the owning window
 * while a dim flag is raised, or modelessly when there is no owner.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Spine.MVVM.ViewModel;

namespace Spine.MVVM.View
{
    public partial class GloveDeviceControl : UserControl
    {
        public GloveDeviceControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An async void event handler; both guards below return silently when the DataContext or
        /// the app services are absent.
        /// </summary>
        private async void OnOpenCalibration(object sender, RoutedEventArgs e)
        {
            if (DataContext is not GloveDeviceViewModel vm)
                return;

            if (Application.Current is not App { Services: not null } app)
                return;

            CalibrationViewModel calibVm =
                app.Services.GetRequiredService<CalibrationViewModel>();

            calibVm.Start(vm.Side);

            CalibrationWindow win = new() { DataContext = calibVm };

            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                var deviceVm = app.Services.GetRequiredService<DeviceViewModel>();

                deviceVm.IsCalibrationDimVisible = true;
                try
                {
                    await win.ShowDialog(owner);
                }
                finally
                {
                    // Kept in finally so the dim flag clears even if the dialog throws.
                    deviceVm.IsCalibrationDimVisible = false;
                }
            }
            else
            {
                win.Show();
            }
        }

    }
}
