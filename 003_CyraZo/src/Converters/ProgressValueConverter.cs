/*
 * Rounds a float progress value to two decimal places and returns it as a double.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace CyraZo.Converters
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public class ProgressValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 0.12345f × 100 rounds to 12, which gives 0.12. A value that is not a boxed float
            // makes the cast throw.
            return Math.Round((float)value * 100f) / 100d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return parameter;
        }
    }
}
