/*
 * Maps a glove communication status to the brush for its status indicator. Connected is a green
 * parsed from hex, Connecting is pink, Rebooting is yellow, and Disconnected and Error share red.
 * Any other status falls to gray.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Spine.Common.Enums;

namespace Spine.MVVM.Converter
{
    public class DeviceCommStatusToBrushConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is GloveDeviceCommStatus CommStatus)
            {
                // Connected allocates a new SolidColorBrush and reparses the hex string on every
                // call, while the other cases return shared predefined brushes.
                return CommStatus switch
                {
                    GloveDeviceCommStatus.Connecting => Brushes.Pink,
                    GloveDeviceCommStatus.Connected => new SolidColorBrush(Color.Parse("#36C900")),
                    GloveDeviceCommStatus.Rebooting => Brushes.Yellow,
                    GloveDeviceCommStatus.Disconnected => Brushes.Red,
                    GloveDeviceCommStatus.Error => Brushes.Red,
                    _ => Brushes.Gray
                };
            }
            return Brushes.Gray; // 예기치 않은 값일 때 회색으로 표시
        }
        /// <summary>
        /// The binding is one-way only; turning a brush back into a status throws.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
