/*
 * Represents one discovered LE device as a session that connects through a chain of async steps:
 * address lookup, then GATT service discovery, then characteristic discovery. Any failure along
 * the chain ends in Error and Close. A service is used when its UUID matches a known profile in
 * charId. That profile's read characteristic is subscribed for notifications, which surface as
 * OnDataReceived, and its write characteristic backs Write. Connected and Disconnect come from the
 * device's own connection events, and every status change passes through one method that drops
 * repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BluetoothFramework.Bluetooth.Session;
using BluetoothFramework.Types;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace BluetoothFramework.Bluetooth.LE
{
    internal partial class DeviceLE : ISession
    {
        public BluetoothLEDevice _device;
        private DataWriter _dataWriter;
        private bool _isClose;

        /// <summary>
        /// Keeps only the name and address, so the passed device may be disposed by the caller;
        /// Connect looks the device up again by address.
        /// </summary>
        public DeviceLE(BluetoothLEDevice device)
        {
            Name = device.Name;
            Address = device.BluetoothAddress;
            ConnectStatus = ConnectStatus.Disconnect;
        }

        public string Name { get; }

        public ulong Address { get; }

        public BluetoothType BluetoothType => BluetoothType.LE;
        public bool IsPaired => false;
        public bool IsConnected => ConnectStatus == ConnectStatus.Connected;

        public ConnectStatus ConnectStatus { get; private set; } = ConnectStatus.Disconnect;
        private GattDeviceService GattService { get; set; }
        private GattCharacteristic WriteChar { get; set; }
        private GattCharacteristic ReadChar { get; set; }

        private bool ConnectionReady => WriteChar != null && ReadChar != null;

        /// <summary>
        /// Known profiles, tried in order for each discovered service. In the second entry read and
        /// write share one UUID, so a single characteristic fills both roles.
        /// </summary>
        private readonly List<CharId> charId = new List<CharId>
        {
            new CharId("6e400001-b5a3-f393-e0a9-e50e24dcca9e", "6e400003-b5a3-f393-e0a9-e50e24dcca9e",
                "6e400002-b5a3-f393-e0a9-e50e24dcca9e"),
            new CharId("0000ffe0-0000-1000-8000-00805f9b34fb", "0000ffe1-0000-1000-8000-00805f9b34fb",
                "0000ffe1-0000-1000-8000-00805f9b34fb"),
            new CharId("0000fff0-0000-1000-8000-00805f9b34fb", "0000fff4-0000-1000-8000-00805f9b34fb",
                "0000fff1-0000-1000-8000-00805f9b34fb")
        };

        public event OnConnectStatusChanged OnConnectStatusChanged;

        public event OnDataReceived OnDataReceived;

        private readonly ManualResetEventSlim _writePauseHandler = new ManualResetEventSlim(false);

        /// <summary>
        /// Counts writes, so a write that completes after its caller timed out cannot release a later one.
        /// </summary>
        private int _writeCount;

        public void Connect()
        {
            InternalOnConnectStatusChanged(ConnectStatus.Connecting);
            // Cleared so a session closed earlier can be connected and written to again.
            _isClose = false;

            BluetoothLEDevice.FromBluetoothAddressAsync(Address).Completed = (info, status) =>
            {
                // A device out of reach resolves to null, which is an Error as a failed lookup is.
                if (status == Windows.Foundation.AsyncStatus.Completed && info.GetResults() != null)
                {
                    _device = info.GetResults();
                    // Attached before discovery starts, so Connected can be reported as soon as
                    // the link comes up, apart from service discovery.
                    _device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                    FindService();
                }
                else
                {
                    InternalOnConnectStatusChanged(ConnectStatus.Error);
                }
            };
        }

        /// <summary>
        /// Drops a status equal to the current one, so a repeated report such as the second
        /// Connecting from FindService raises nothing.
        /// </summary>
        private void InternalOnConnectStatusChanged(ConnectStatus newStatus)
        {
            if (newStatus == ConnectStatus)
            {
                return;
            }

            ConnectStatus = newStatus;
            OnConnectStatusChanged?.Invoke(this, newStatus);
        }

        private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                InternalOnConnectStatusChanged(ConnectStatus.Connected);
            }
            else if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                InternalOnConnectStatusChanged(ConnectStatus.Disconnect);
            }
        }

        /// <summary>
        /// Ends the link the connect chain made. The handlers are let go first, so the link's own
        /// Disconnected never arrives: Disconnect is reported here, unless the chain ended in Error.
        /// </summary>
        public void Close()
        {
            _isClose = true;
            // Releases any Write blocked in its 5 s wait; it then sees _isClose and returns false.
            _writePauseHandler.Set();

            if (ReadChar != null)
            {
                ReadChar.ValueChanged -= ReadChar_ValueChanged;
            }
            ReadChar = null;
            WriteChar = null;

            _dataWriter?.Dispose();
            _dataWriter = null;

            GattService?.Dispose();
            GattService = null;

            if (_device != null)
            {
                _device.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                _device.Dispose();
                _device = null;
            }

            if (ConnectStatus != ConnectStatus.Error)
            {
                InternalOnConnectStatusChanged(ConnectStatus.Disconnect);
            }

            // Forces a full collection and blocks until pending finalizers have run before Close
            // returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private void FindService()
        {
            InternalOnConnectStatusChanged(ConnectStatus.Connecting);
            _device.GetGattServicesAsync().Completed = (info, status) =>
            {
                if (status == Windows.Foundation.AsyncStatus.Completed)
                {
                    foreach (var service in info.GetResults().Services)
                    {
                        // The break keeps only the first profile match per service, but every
                        // matching service starts its own FindChar, and GattService ends as the
                        // last match.
                        var selectedCharId = charId.Where(id => service.Uuid.CompareTo(Guid.Parse(id.ServiceId)) == 0);
                        foreach (var selectedIds in selectedCharId)
                        {
                            FindChar(service, selectedIds);
                            GattService = service;
                            break;
                        }
                    }

                    // A device offering none of the known profiles, or none at all because it
                    // could not be reached, counts as a connection error.
                    if (GattService == null)
                    {
                        InternalOnConnectStatusChanged(ConnectStatus.Error);
                        Close();
                    }
                }
                else
                {
                    InternalOnConnectStatusChanged(ConnectStatus.Error);
                    Close();
                }
            };
        }

        /// <summary>
        /// Scans the service's characteristics for the profile's read and write UUIDs and stops
        /// once both are found. It runs after FindService has already set GattService, so a profile
        /// whose characteristics are missing still fails here with Error.
        /// </summary>
        private void FindChar(GattDeviceService service, CharId selectedIds)
        {
            service.GetCharacteristicsAsync().Completed = (info, status) =>
            {
                if (status == Windows.Foundation.AsyncStatus.Completed)
                {
                    foreach (var characteristic in info.GetResults().Characteristics)
                    {
                        if (characteristic.Uuid.CompareTo(Guid.Parse(selectedIds.ReadChar)) == 0)
                        {
                            ReadChar = characteristic;
                            // Plain asks for no encryption or authentication when accessing this
                            // characteristic.
                            ReadChar.ProtectionLevel = GattProtectionLevel.Plain;
                            ReadChar.ValueChanged += ReadChar_ValueChanged;
                            // Writing Notify to the configuration descriptor turns on
                            // notifications; its outcome does not change the connection status.
                            ReadChar.WriteClientCharacteristicConfigurationDescriptorAsync(
                                    GattClientCharacteristicConfigurationDescriptorValue.Notify)
                                .Completed = (asyncInfo, asyncStatus) =>
                            {
                                if (asyncStatus == Windows.Foundation.AsyncStatus.Completed)
                                {
                                    asyncInfo.GetResults();
                                }
                            };
                        }

                        if (characteristic.Uuid.CompareTo(Guid.Parse(selectedIds.WriteChar)) == 0)
                        {
                            WriteChar = characteristic;
                            // Write checks only that this writer exists; the data itself goes
                            // through a buffer made from the byte array.
                            _dataWriter = new DataWriter();
                        }

                        if (ConnectionReady)
                        {
                            break;
                        }
                    }

                    if (!ConnectionReady)
                    {
                        InternalOnConnectStatusChanged(ConnectStatus.Error);
                        Close();
                    }
                }
                else
                {
                    InternalOnConnectStatusChanged(ConnectStatus.Error);
                    Close();
                }
            };
        }

        /// <summary>
        /// Copies the whole notification value into a new array before raising OnDataReceived with
        /// this session as sender.
        /// </summary>
        private void ReadChar_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            var dataReader = DataReader.FromBuffer(args.CharacteristicValue);
            var rawData = new byte[args.CharacteristicValue.Length];
            dataReader.ReadBytes(rawData);

            OnDataReceived?.Invoke(this, rawData);
        }

        /// <summary>
        /// Returns true only when the write completed with Success within 5 s and the session was
        /// not closed meanwhile. sendStable selects write-with-response; without it the device
        /// sends no acknowledgement for the write.
        /// </summary>
        public bool Write(byte[] data, bool sendStable = true)
        {
            if (WriteChar == null || _dataWriter == null)
            {
                return false;
            }

            var writeOption = sendStable ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse;
            // Stays Unreachable unless the async write completes, so a cancelled or failed
            // operation returns false.
            var writeResult = GattCommunicationStatus.Unreachable;
            var buffer = CryptographicBuffer.CreateFromByteArray(data);

            // Example: write 1 times out and write 2 begins, making the count 2. Write 1's late
            // completion then sees 1 != 2 and leaves the event alone, so only write 2's completion
            // sets it.
            var write = Interlocked.Increment(ref _writeCount);
            // Reset comes before the close check. A Close that runs after this point therefore
            // still sets the event and releases the wait, and one that ran earlier is caught by
            // the check.
            _writePauseHandler.Reset();
            if (_isClose)
            {
                return false;
            }

            WriteChar.WriteValueWithResultAsync(buffer, writeOption).Completed = (info, status) =>
            {
                if (status == Windows.Foundation.AsyncStatus.Completed)
                {
                    writeResult = info.GetResults().Status;
                }

                // After close, or once a later write waits, the signal is not set; the waiting caller
                // then times out or sees _isClose.
                if (_isClose || write != _writeCount)
                {
                    return;
                }

                _writePauseHandler.Set();
            };

            // writeResult is read only after the signal, which the completion sets after storing
            // the result.
            if (!_writePauseHandler.Wait(5000) || _isClose)
            {
                return false;
            }

            if (writeResult != GattCommunicationStatus.Success)
            {
                return false;
            }

            return true;
        }
    }
}
