using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace CyraZo.Converters
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public class RadioButtonValueConverter : IValueConverter
    {
        /// <summary>
        /// Checked when the bound int equals the integer in ConverterParameter.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (int)value == int.Parse(parameter.ToString());
        }

        /// <summary>
        /// Returns the parameter, so the checked button writes its own number back; the button
        /// that becomes unchecked writes nothing.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? parameter : Binding.DoNothing;
        }
    }
}
