/*
 * Turns a glove communication status into display text. Each key is looked up through the
 * application's localization service, with built-in Korean strings used when that service cannot
 * be reached. Unknown enum values and non-status inputs both resolve through the
 * Glove_CommStatus_Unknown key.
 */
using System;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Spine.Common.Enums;
using Spine.Service.Localization;

namespace Spine.MVVM.Converter
{
    public class DeviceCommStatusToTextConverter : IValueConverter
    {
        /// <summary>
        /// Resolves a key through an ILocalizationService taken from App.Services. If
        /// Application.Current is not App, Services is null, no service is registered, or the
        /// lookup throws, the switch below supplies a hard-coded label instead.
        /// </summary>
        private static string GetString(string key)
        {
            try
            {
                if (Application.Current is App app && app.Services != null)
                {
                    if (app.Services.GetService(typeof(ILocalizationService)) is ILocalizationService svc)
                    {
                        // Whatever the service returns is used as-is, so the fallback applies only
                        // when reaching the service fails, not when it lacks a key.
                        return svc.GetString(key);
                    }
                }
            }
            catch { /* fallback below */ }

            // The fallback knows only the five status keys. Any other key, including
            // Glove_CommStatus_Unknown, gets the generic default label.
            return key switch
            {
                "Glove_CommStatus_Connecting" => "연결 중",
                "Glove_CommStatus_Connected" => "연결",
                "Glove_CommStatus_Rebooting" => "재연결 중",
                "Glove_CommStatus_Disconnected" => "연결 해제",
                "Glove_CommStatus_Error" => "오류",
                _ => "알 수 없음",
            };
        }

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is GloveDeviceCommStatus CommStatus)
            {
                return CommStatus switch
                {
                    GloveDeviceCommStatus.Connecting => GetString("Glove_CommStatus_Connecting"),
                    GloveDeviceCommStatus.Connected => GetString("Glove_CommStatus_Connected"),
                    GloveDeviceCommStatus.Rebooting => GetString("Glove_CommStatus_Rebooting"),
                    GloveDeviceCommStatus.Disconnected => GetString("Glove_CommStatus_Disconnected"),
                    GloveDeviceCommStatus.Error => GetString("Glove_CommStatus_Error"),
                    _ => GetString("Glove_CommStatus_Unknown")
                };
            }
            return GetString("Glove_CommStatus_Unknown");
        }
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
