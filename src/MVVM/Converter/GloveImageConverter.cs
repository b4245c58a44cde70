using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Spine.Common.Enums;

namespace Spine.MVVM.Converter
{
    // HandSide(Left, Right) 값을 이미지로 변환하는 컨버터입니다.
    public class GloveImageConverter : IValueConverter
    {
        /// <summary>
        /// Null or any non-HandSide value shows the right glove image.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // 왼손일 때만 왼쪽 장갑 이미지, 그 외에는 오른쪽 장갑 이미지를 사용합니다.
            bool isLeft = value is HandSide handSide && handSide == HandSide.Left;
            string imagePath = isLeft ? "avares://Spine/Assets/Images/LeftGlove.png" : "avares://Spine/Assets/Images/RightGlove.png";

            // A missing or unreadable asset yields null instead of throwing into the binding.
            try
            {
                // 이미지 파일을 읽어 Avalonia에서 표시할 수 있는 Bitmap 객체로 변환합니다.
                using var stream = AssetLoader.Open(new Uri(imagePath));
                return new Bitmap(stream);
            }
            catch (Exception)
            {
                // 에러 발생 시 null을 반환합니다.
                return null;
            }
        }

        /// <summary>
        /// One-way binding only; calling back throws.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
