// Stand-in for Windows.Devices.Bluetooth: the classic and LE devices of the devices file and their
// loopback TCP links (see StandIn.cs).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;
using WinRTStandIn;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached,
        Uncached
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>A classic device; it is connected while an RFCOMM socket to it is open.</summary>
    public sealed class BluetoothDevice
    {
        private readonly DeviceEntry _entry;

        private BluetoothDevice(DeviceEntry entry)
        {
            _entry = entry;
            DeviceInformation = new DeviceInformation(entry);
            ClassicLinks.Changed += address =>
            {
                if (address == BluetoothAddress)
                {
                    ConnectionStatusChanged?.Invoke(this, null);
                }
            };
        }

        public ulong BluetoothAddress => _entry.BluetoothAddress;

        public string Name => _entry.Name;

        public DeviceInformation DeviceInformation { get; }

        public BluetoothConnectionStatus ConnectionStatus => ClassicLinks.IsConnected(BluetoothAddress)
            ? BluetoothConnectionStatus.Connected
            : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothDevice, object> ConnectionStatusChanged;

        /// <summary>Null when the radio sees no classic device at that address.</summary>
        public static IAsyncOperation<BluetoothDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Async.Run(() => DevicesFile.Find("classic", bluetoothAddress) is DeviceEntry entry ? new BluetoothDevice(entry) : null);

        public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
            $"System.Devices.Aep.IsPaired:={pairingState}";

        public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync() => Async.Run(() =>
            DevicesFile.Load().Radio == "on" ? DeviceAccessStatus.Allowed : DeviceAccessStatus.DeniedBySystem);

        /// <summary>Every classic device offers one serial port service, reached at its address.</summary>
        public IAsyncOperation<RfcommDeviceServicesResult> GetRfcommServicesAsync(BluetoothCacheMode cacheMode) =>
            Async.Run(() => new RfcommDeviceServicesResult(new[] { new RfcommDeviceService(new HostName(_entry.Address)) }));
    }

    /// <summary>
    /// An LE device; its GATT link is the loopback TCP connection, opened by GetGattServicesAsync and
    /// closed by Dispose or by the peer.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly DeviceEntry _entry;
        private TcpClient _link;

        private BluetoothLEDevice(DeviceEntry entry)
        {
            _entry = entry;
        }

        public ulong BluetoothAddress => _entry.BluetoothAddress;

        public string Name => _entry.Name;

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>Bytes the peer sent, for the notifying characteristic.</summary>
        internal event Action<byte[]> Received;

        /// <summary>Null when the radio sees no LE device at that address.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Async.Run(() => DevicesFile.Find("le", bluetoothAddress) is DeviceEntry entry ? new BluetoothLEDevice(entry) : null);

        /// <summary>Connects the link; a device nobody listens for offers no services.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync() => Async.Run(async () =>
        {
            if (_link == null)
            {
                var link = new TcpClient();
                try
                {
                    await link.ConnectAsync(IPAddress.Loopback, _entry.Port);
                }
                catch (SocketException)
                {
                    link.Dispose();
                    return new GattDeviceServicesResult(new GattDeviceService[0]);
                }
                _link = link;
                new Thread(() => ReadLink(link)) { IsBackground = true }.Start();
                SetConnectionStatus(BluetoothConnectionStatus.Connected);
            }
            return new GattDeviceServicesResult(new[] { new GattDeviceService(this, _entry) });
        });

        internal bool Send(byte[] data)
        {
            try
            {
                _link.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ReadLink(TcpClient link)
        {
            var buffer = new byte[256];
            try
            {
                int count;
                while ((count = link.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    Received?.Invoke(buffer.AsSpan(0, count).ToArray());
                }
            }
            catch (Exception)
            {
                // Closed by Dispose.
            }
            if (_link == link)
            {
                SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
            }
        }

        private void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            ConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(this, null);
        }

        public void Dispose()
        {
            var link = _link;
            _link = null;
            link?.Dispose();
        }
    }
}
