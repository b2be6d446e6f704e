/*
 * Turns a DeviceStatus into a bool for a binding, chosen by the converter parameter. "1" is true
 * while no device is connected (not found, disconnected or None), "2" and "3" are true only when
 * Connected, and any other parameter gives false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using CyraZo.Types;

namespace CyraZo.Converters
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public class DeviceOperationButtonConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var status = (DeviceStatus)value;
            // The parameter is compared by its string form, so an int 1 and the string "1" pick
            // the same case.
            switch (parameter.ToString())
            {
                case "1":
                    return status == DeviceStatus.DeviceNotFound || status == DeviceStatus.Disconnect ||
                           status == DeviceStatus.None;
                case "2":
                    return status == DeviceStatus.Connected;
                case "3":
                    return status == DeviceStatus.Connected;
                default:
                    return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hands the parameter back unchanged instead of a status.
            return parameter;
        }
    }
}
