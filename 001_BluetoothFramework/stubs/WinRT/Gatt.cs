// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile: an LE device's one service and its
// notify and write characteristics, over the device's loopback link (see StandIn.cs).
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;
using WinRTStandIn;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable
    }

    public enum GattProtectionLevel
    {
        Plain
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    public sealed class GattDeviceServicesResult
    {
        /// <summary>
        /// BluetoothLEDevice.GetGattServicesAsync passes an empty list when the loopback connect
        /// fails, and otherwise one service.
        /// </summary>
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice _device;
        private readonly DeviceEntry _entry;

        internal GattDeviceService(BluetoothLEDevice device, DeviceEntry entry)
        {
            _device = device;
            _entry = entry;
        }

        /// <summary>
        /// The service uuid is the entry's Service value from the devices file.
        /// </summary>
        public Guid Uuid => _entry.Service;

        /// <summary>One characteristic when the device reads and writes through the same uuid.</summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync() => Async.Run(() =>
        {
            // Each call builds new characteristic objects, so their notification state is not
            // shared with those from earlier calls. The read characteristic always comes first,
            // and both send through the same device link.
            var read = new GattCharacteristic(_device, _entry.Read);
            return new GattCharacteristicsResult(_entry.Read == _entry.Write
                ? new[] { read }
                : new[] { read, new GattCharacteristic(_device, _entry.Write) });
        });

        /// <summary>The link belongs to the device and ends with it.</summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice _device;
        /// <summary>
        /// This records whether OnReceived is attached to the device's Received event, so writing
        /// Notify twice does not attach it twice.
        /// </summary>
        private bool _notifying;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid)
        {
            _device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public GattProtectionLevel ProtectionLevel { get; set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>Once notifications are on, bytes from the peer raise ValueChanged.</summary>
        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue) => Async.Run(() =>
        {
            var notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            // The subscription changes only on a transition. Notify, then Notify again, attaches
            // one handler; a later None detaches it.
            if (notify != _notifying)
            {
                _notifying = notify;
                if (notify)
                {
                    _device.Received += OnReceived;
                }
                else
                {
                    _device.Received -= OnReceived;
                }
            }
            // The status reflects the link at the time of the call, and the subscription has
            // changed either way. An Unreachable result can therefore leave the handler attached,
            // and it fires if the link comes up later.
            return _device.ConnectionStatus == BluetoothConnectionStatus.Connected
                ? GattCommunicationStatus.Success
                : GattCommunicationStatus.Unreachable;
        });

        /// <summary>
        /// The value is read as the Buffer type used here, and the write option is not used. Send
        /// returns false, giving Unreachable, whenever writing to the device's link throws,
        /// including after the device is disposed.
        /// </summary>
        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption) =>
            Async.Run(() => new GattWriteResult(_device.Send(((WinRTStandIn.Buffer)value).Data)
                ? GattCommunicationStatus.Success
                : GattCommunicationStatus.Unreachable));

        /// <summary>
        /// This runs on the device's reader thread. Each TCP read of up to 256 bytes becomes one
        /// ValueChanged, so the peer's message boundaries are not kept.
        /// </summary>
        private void OnReceived(byte[] data)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new WinRTStandIn.Buffer(data)));
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }
}
