/*
 * Wraps one classic device as an ISession over an RFCOMM stream socket. Connect starts a chain of
 * async callbacks: resolve the device by address, request access, list uncached RFCOMM services,
 * then connect a StreamSocket to the first service. A failure at any step reports Error and calls
 * Close. Once the socket is open, a read loop loads up to 256 bytes at a time and raises
 * OnDataReceived, and Write stores bytes and blocks up to 5 s for the store to finish. Every
 * status change goes through one method that drops repeats, and Connected and Disconnect come only
 * from the device's ConnectionStatusChanged event.
 */
using BluetoothFramework.Bluetooth.Session;
using BluetoothFramework.Types;
using System;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Networking;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BluetoothFramework.Bluetooth.Classic
{
    internal partial class DeviceClassic : ISession
    {
        /// <summary>
        /// Address, Name and IsPaired are copied once in the constructor and are not refreshed
        /// afterwards.
        /// </summary>
        public ulong Address { get; }
        public string Name { get; }
        public BluetoothType BluetoothType => BluetoothType.Classic;
        public bool IsPaired { get; }
        /// <summary>
        /// Follows ConnectStatus, which tracks the device's link events rather than the socket, so
        /// it can be true before the reader and writer exist.
        /// </summary>
        public bool IsConnected => ConnectStatus == ConnectStatus.Connected;

        public event OnConnectStatusChanged OnConnectStatusChanged;
        public event OnDataReceived OnDataReceived;

        /// <summary>
        /// Set step by step along the connect chain and cleared by Close; _device is the exception
        /// and is kept after Close.
        /// </summary>
        private StreamSocket _streamSocket;
        private BluetoothDevice _device;
        private RfcommDeviceService _deviceService;

        /// <summary>
        /// Write needs the writer and ReadDataAsync needs the reader, and both check for null so
        /// that they stop working once Close clears them.
        /// </summary>
        private DataReader _dataReader;
        private DataWriter _dataWriter;

        public DeviceClassic(BluetoothDevice device)
        {
            Address = device.BluetoothAddress;
            Name = device.Name;
            IsPaired = device.DeviceInformation.Pairing.IsPaired;
            ConnectStatus = ConnectStatus.Disconnect;
        }

        /// <summary>
        /// Reports Connecting and starts the connect chain by resolving the device from its address;
        /// OnDeviceResolved carries it on.
        /// </summary>
        public void Connect()
        {
            InternalOnConnectStatusChanged(ConnectStatus.Connecting);
            BluetoothDevice.FromBluetoothAddressAsync(Address).Completed = OnDeviceResolved;
        }

        /// <summary>
        /// Step one of the connect chain: resolve the device, request access, find RFCOMM services,
        /// open the socket. Each failure, a device out of reach included, sets Error and closes.
        /// </summary>
        private void OnDeviceResolved(IAsyncOperation<BluetoothDevice> info, AsyncStatus status)
        {
            if (status == AsyncStatus.Completed && info.GetResults() != null)
            {
                // Subscribing here lets Connected and Disconnect follow the radio link for as long
                // as this object holds the device.
                _device = info.GetResults();
                _device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                GetAccessRequest();
            }
            else
            {
                InternalOnConnectStatusChanged(ConnectStatus.Error);
                Close();
            }
        }

        /// <summary>
        /// The only place Connected is set; a socket that opens does not set it by itself.
        /// </summary>
        private void Device_ConnectionStatusChanged(BluetoothDevice sender, object args)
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

        public ConnectStatus ConnectStatus { get; private set; } = ConnectStatus.Disconnect;

        /// <summary>
        /// Repeats are dropped, so two Disconnected link events in a row raise the callback once.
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

        private void GetAccessRequest()
        {
            // Only Allowed moves on to the service lookup; a denied, failed or canceled request
            // ends in Error.
            _device.RequestAccessAsync().Completed = (info, status) =>
            {
                if (status == AsyncStatus.Completed)
                {
                    if (info.GetResults() == DeviceAccessStatus.Allowed)
                    {
                        GetRfcommServices();
                    }
                    else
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

        private void GetRfcommServices()
        {
            // Uncached queries the device itself rather than the system cache, and the first
            // service returned is used with no filter by service id.
            _device.GetRfcommServicesAsync(BluetoothCacheMode.Uncached).Completed = (info, status) =>
            {
                if (status == AsyncStatus.Completed)
                {
                    var result = info.GetResults();
                    if (result.Services.Count > 0)
                    {
                        _deviceService = result.Services[0];
                        StreamConnect(_deviceService);
                    }
                    else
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

        private void StreamConnect(RfcommDeviceService service)
        {
            // A new socket is created on every attempt; Close disposes the previous one.
            _streamSocket = new StreamSocket();
            _streamSocket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName).Completed = (info, status) =>
            {
                if (status == AsyncStatus.Completed)
                {
                    // Partial lets a load finish as soon as any bytes arrive instead of waiting
                    // for the full count. The read loop starts before the writer is created, so a
                    // Write in that gap returns false.
                    _dataReader = new DataReader(_streamSocket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
                    ReadDataAsync();
                    _dataWriter = new DataWriter(_streamSocket.OutputStream);
                }
                else
                {
                    InternalOnConnectStatusChanged(ConnectStatus.Error);
                    Close();
                }
            };
        }

        public void Close()
        {
            // Setting the event first releases any Write still waiting on its store before the
            // streams are disposed.
            _writeBlocker.Set();

            // The streams are disposed before the socket, and the fields are nulled so that later
            // Write and ReadDataAsync calls stop at their null checks.
            _streamSocket?.InputStream.Dispose();
            _streamSocket?.OutputStream.Dispose();
            _streamSocket?.Dispose();
            _streamSocket = null;

            _dataReader?.Dispose();
            _dataReader = null;

            _dataWriter?.Dispose();
            _dataWriter = null;

            _deviceService?.Dispose();
            _deviceService = null;

            // Blocks the caller until a full collection and any pending finalizers have finished.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Re-arms itself after every load that brought bytes. A failed load, a load of none at the
        /// end of the stream, or Close clearing the reader ends it.
        /// </summary>
        private void ReadDataAsync()
        {
            if (_dataReader == null)
            {
                return;
            }
            try
            {
                // With Partial, each load completes with 1 to 256 bytes, or with 0 at the end of
                // the stream.
                _dataReader.LoadAsync(256).Completed = (info, status) =>
                {
                    if (status == AsyncStatus.Completed && info.GetResults() > 0)
                    {
                        ReceiveHandler(info.GetResults());
                        // The next load is armed only after the current bytes are handed off, so
                        // reads stay in order.
                        ReadDataAsync();
                    }
                };
            }
            catch (Exception)
            {
                // A reader that cannot load fails the link, as each failure of the connect chain does.
                if (_dataReader != null)
                {
                    InternalOnConnectStatusChanged(ConnectStatus.Error);
                    Close();
                }
            }
        }

        private void ReceiveHandler(uint length)
        {
            // Length is the number of bytes just loaded, 1 to 256.
            var data = new byte[length];
            _dataReader.ReadBytes(data);
            OnDataReceived?.Invoke(this, data);
        }

        /// <summary>
        /// Starts set, so a Write that never reset it does not block.
        /// </summary>
        private ManualResetEventSlim _writeBlocker = new ManualResetEventSlim(true);

        /// <summary>
        /// Returns false when no socket is open, when the store does not finish within 5000 ms, or
        /// when writing throws; a store that completes in 20 ms returns true.
        /// </summary>
        public bool Write(byte[] data, bool sendStable = true)
        {
            if (_dataWriter == null)
            {
                return false;
            }
            try
            {
                _dataWriter.WriteBytes(data);
                // The reset comes before StoreAsync so that a fast completion cannot set the event
                // before the reset clears it.
                _writeBlocker.Reset();
                _dataWriter.StoreAsync().Completed = (info, status) =>
                {
                    if (status == AsyncStatus.Completed)
                    {
                        _writeBlocker.Set();
                    }
                };
                // A failed or canceled store never sets the event, so Write waits the full 5 s and
                // then returns false.
                return _writeBlocker.Wait(5000);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
