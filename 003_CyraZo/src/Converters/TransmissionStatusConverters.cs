/*
 * Maps each TransmissionStatus to a localized message key for WPF binding, resolved through the L
 * extension method. In the other direction it hands back the binding's converter parameter
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using CyraZo.Extensions;
using CyraZo.Types;

namespace CyraZo.Converters
{
    public class TransmissionStatusConverters : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing a null value or a non-TransmissionStatus value here throws.
            switch ((TransmissionStatus)value)
            {
                case TransmissionStatus.WaitDC1:
                    return "MsgWaitDC1".L();
                case TransmissionStatus.Sending:
                    return "MsgSending".L();
                case TransmissionStatus.ReadyForReceive:
                    return "MsgReadyForReceive".L();
                case TransmissionStatus.Abort:
                    return "MsgAbortTransmission".L();
                case TransmissionStatus.Aborting:
                    return "MsgAbortingTransmission".L();
                case TransmissionStatus.Receiving:
                    return "MsgReceiving".L();
                // Catches None and any integer outside the declared members.
                default:
                    return "MsgNoneStatus".L();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Ignores value and returns whatever ConverterParameter the binding supplied.
            return parameter;
        }
    }
}
