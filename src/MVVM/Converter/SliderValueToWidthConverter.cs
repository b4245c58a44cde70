/*
 * Multi-binding converter that turns a slider's current, minimum and maximum values, plus the
 * bar's full width, into the width of the filled portion. It returns 0 for fewer than four inputs,
 * an empty or inverted range, or values that cannot convert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Spine.MVVM.Converter
{
    // 슬라이더 값, 최소값, 최대값, 그리고 바의 전체 너비를 받아 채움 너비를 계산합니다.
    public class SliderValueToWidthConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count < 4)
            {
                return 0d;
            }

            try
            {
                var currentValue = System.Convert.ToDouble(values[0]);
                var minValue = System.Convert.ToDouble(values[1]);
                var maxValue = System.Convert.ToDouble(values[2]);
                var totalWidth = System.Convert.ToDouble(values[3]);

                // Guards the division below, where equal bounds would divide by zero and inverted
                // bounds would reverse the fill.
                if (maxValue <= minValue)
                {
                    return 0d;
                }

                // The fraction is not capped at 1, so a value above max widens the fill past
                // totalWidth. Values below min give a negative width that Math.Max clamps to 0.
                // For example, value 30 with range 0..120 and width 200 gives 0.25 * 200 = 50.
                double percentage = (currentValue - minValue) / (maxValue - minValue);
                return Math.Max(0, totalWidth * percentage);
            }
            catch
            {
                return 0d;
            }
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
