/*
 * Maps a DeviceStatus to a localized status text. It picks one resource key for each known state
 * and passes it to the L() extension. Null, and any state not listed such as None, show the
 * no-status text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using CyraZo.Extensions;
using CyraZo.Types;

namespace CyraZo.Converters
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public class DeviceStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Checked before the cast, because unboxing null to the enum would throw.
            if (value == null)
                return "MsgNoneStatus".L();

            switch ((DeviceStatus)value)
            {
                case DeviceStatus.Connecting:
                    return "MsgConnecting".L();
                case DeviceStatus.Connected:
                    return "MsgConnected".L();
                case DeviceStatus.Disconnect:
                    return "MsgDisconnected".L();
                case DeviceStatus.DeviceNotFound:
                    return "MsgUnknownDevice".L();
                case DeviceStatus.Disconnecting:
                    return "MsgDisconnecting".L();
                default:
                    return "MsgNoneStatus".L();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns the parameter unchanged, not a status parsed from text.
            return parameter;
        }
    }
}
