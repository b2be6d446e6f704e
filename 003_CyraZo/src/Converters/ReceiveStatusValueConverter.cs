/*
 * Turns a ReceiveStatus into its localized text for WPF binding. Binding back always yields no
 * value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CyraZo.Extensions;
using CyraZo.Types;

namespace CyraZo.Converters
{
    public class ReceiveStatusValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null returns UnsetValue, which WPF treats as no value. Any other value must be a
            // boxed ReceiveStatus, or the cast throws.
            if (value == null)
                return DependencyProperty.UnsetValue;

            return ((ReceiveStatus)value).GetLocale();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
