/*
 * Converts an integer battery percentage into one of five bundled battery bitmaps for an Avalonia
 * binding. Any non-int value, or a failed asset load, yields null, so the bound image shows
 * nothing.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Spine.MVVM.Converter
{
    public class BatteryImageConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int percentage)
            {
                // 배터리 잔량에 따라 0~4 범위의 이미지 인덱스 결정
                string imageIndex;
                // Cases are checked from top to bottom. Exactly 0 picks image 0. Negative values
                // fall into the <=25 case and get image 1. Anything above 75, including values
                // over 100, gets image 4. For example, 60 fails the 25 and 50 checks and lands in
                // the <=75 case, image 3.
                switch (percentage)
                {
                    case 0:
                        imageIndex = "0"; // 0%
                        break;
                    case int n when n <= 25:
                        imageIndex = "1"; // ~ 25%
                        break;
                    case int n when n <= 50:
                        imageIndex = "2"; // 26% ~ 50%
                        break;
                    case int n when n <= 75:
                        imageIndex = "3"; // 51% ~ 75%
                        break;
                    default: // 76% ~
                        imageIndex = "4";
                        break;
                }

                string imagePath = $"avares://Spine/Assets/Images/GUI_Battery{imageIndex}.png";

                try
                {
                    // 이미지 로드 시도
                    using var stream = AssetLoader.Open(new Uri(imagePath));
                    // The using declaration disposes the stream once this return completes, so the
                    // Bitmap has to be built entirely from it here.
                    return new Bitmap(stream);
                }
                catch (Exception)
                {
                    // 에러 발생 시 null 반환
                    return null;
                }
            }

            // 변환 실패 시 null 반환
            return null;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported; converting an image back to a percentage
            // throws.
            throw new NotImplementedException();
        }
    }
}
