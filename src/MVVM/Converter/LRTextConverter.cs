/*
 * Turns a hand side into a one-letter label for bindings: a HandSide gives its protocol code, a
 * bool gives L for true and R for false, and null or any other value gives R.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Spine.Common.Enums;

namespace Spine.MVVM.Converter
{
    /// <summary>
    /// HandSide.Left or true (left glove) gives "L", anything else "R".
    /// </summary>
    public class LRTextConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value switch
            {
                HandSide side => side.ToProtocolCode(),
                bool isLeft => isLeft ? "L" : "R",
                _ => "R",
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
