// Stand-in for the InTheHand.BluetoothLE package (namespace InTheHand.Bluetooth), which no registry
// serves here. It holds only the members 002_BluetoothManager calls. The radio and the LE devices come
// from the JSON file named by BLUETOOTH_STANDIN (see the README's stand-ins section); a device's GATT link
// is a TCP connection to 127.0.0.1:port, whose bytes are notifications on the device's read
// characteristic and which takes the bytes written to its write characteristic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace InTheHand.Bluetooth
{
    /// <summary>
    /// Every call re-reads the devices file, so a test can rewrite it between calls and the next
    /// call sees the change.
    /// </summary>
    public static class Bluetooth
    {
        // Addresses the radio has heard in a scan; FromIdAsync resolves only these.
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static Task<bool> GetAvailabilityAsync()
        {
            // Any radio value other than "on" reports unavailable, and so does an unset
            // BLUETOOTH_STANDIN, since Load then returns the default "none".
            return Task.FromResult(StandInFile.Load().Radio == "on");
        }

        public static Task<IReadOnlyCollection<BluetoothDevice>> ScanForDevicesAsync()
        {
            // Both scan entry points go through Scan; this one also hands back the devices it
            // found.
            return Task.FromResult<IReadOnlyCollection<BluetoothDevice>>(Scan());
        }

        public static Task RequestLEScanAsync(BluetoothLEScanOptions options)
        {
            // The options are not read; the call only records addresses, so FromIdAsync can
            // resolve them later.
            Scan();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a fresh BluetoothDevice for each LE entry, so two scans give distinct objects.
        /// Their addresses are added to Seen, which nothing here ever removes from.
        /// </summary>
        private static List<BluetoothDevice> Scan()
        {
            var devices = StandInFile.Load().LeDevices().Select(d => new BluetoothDevice(d)).ToList();
            // Scans and FromIdAsync lookups can run on different threads, so every access to Seen
            // takes this lock.
            lock (Seen)
            {
                Seen.UnionWith(devices.Select(d => d.Id));
            }
            return devices;
        }

        internal static bool WasSeen(string id)
        {
            lock (Seen)
            {
                return Seen.Contains(id);
            }
        }
    }

    public class BluetoothLEScanOptions
    {
        public bool KeepRepeatedDevices { get; set; }
    }

    public readonly struct BluetoothUuid
    {
        public BluetoothUuid(Guid value)
        {
            Value = value;
        }

        public Guid Value { get; }

        /// <summary>
        /// Lets a BluetoothUuid be used wherever a Guid is expected, for example when it is
        /// compared with a known characteristic id.
        /// </summary>
        public static implicit operator Guid(BluetoothUuid uuid) => uuid.Value;
    }

    public class BluetoothDevice
    {
        /// <summary>
        /// Id is the entry's address. Each device owns one RemoteGattServer built from the same
        /// entry.
        /// </summary>
        internal BluetoothDevice(StandInDevice entry)
        {
            Id = entry.Address;
            Name = entry.Name;
            Gatt = new RemoteGattServer(this, entry);
        }

        public string Id { get; }
        public string Name { get; }
        public RemoteGattServer Gatt { get; }
        public event EventHandler GattServerDisconnected;

        /// <summary>
        /// Resolves a device the radio has heard in a scan; any other id resolves to null.
        /// </summary>
        public static Task<BluetoothDevice> FromIdAsync(string id)
        {
            // Both conditions must hold: the address matches ignoring case, and some earlier scan
            // added it to Seen. An entry removed from the file, or a radio that is not "on", no
            // longer resolves even if the device was seen.
            var entry = StandInFile.Load().LeDevices().FirstOrDefault(d =>
                string.Equals(d.Address, id, StringComparison.OrdinalIgnoreCase) && Bluetooth.WasSeen(d.Address));
            // Each call returns a new instance, so handlers attached to an earlier instance do not
            // see this one's events.
            return Task.FromResult(entry == null ? null : new BluetoothDevice(entry));
        }

        internal void RaiseDisconnected() => GattServerDisconnected?.Invoke(this, EventArgs.Empty);
    }

    public class RemoteGattServer
    {
        private readonly BluetoothDevice _device;
        private readonly StandInDevice _entry;
        /// <summary>
        /// _link is null while disconnected, and IsConnected reads only this field.
        /// </summary>
        private TcpClient _link;
        /// <summary>
        /// The one characteristic whose CharacteristicValueChanged receives incoming bytes. While
        /// it is null, bytes from the peer are dropped.
        /// </summary>
        internal GattCharacteristic Notifying;

        internal RemoteGattServer(BluetoothDevice device, StandInDevice entry)
        {
            _device = device;
            _entry = entry;
        }

        public bool IsConnected => _link != null;

        /// <summary>
        /// Opens the data link; a device nobody plays stays unconnected.
        /// </summary>
        public async Task ConnectAsync()
        {
            // A refused connection, with nothing listening on the port, is swallowed. ConnectAsync
            // then completes normally and IsConnected stays false, so callers have to check
            // IsConnected afterwards.
            var link = new TcpClient();
            try
            {
                await link.ConnectAsync(IPAddress.Loopback, _entry.Port);
            }
            catch (SocketException)
            {
                link.Dispose();
                return;
            }
            _link = link;
            // The reader runs in the background without being awaited. When the link ends, it
            // clears _link and raises GattServerDisconnected.
            _ = Task.Run(() => ReadLink(link));
        }

        public Task<List<GattService>> GetPrimaryServicesAsync()
        {
            // Each call builds a new service with new characteristic objects. Notification state
            // lives on the server through Notifying, not on these objects.
            return Task.FromResult(new List<GattService> { new GattService(this, _entry) });
        }

        public void Disconnect()
        {
            // When there is no link, this only sets _link to null.
            _link?.Dispose();
            _link = null;
        }

        internal Task WriteAsync(byte[] value)
        {
            // Needs a live link; without one, _link is null here.
            return _link.GetStream().WriteAsync(value, 0, value.Length);
        }

        // Bytes from the peer are notifications on the read characteristic once they are on; the
        // link ending, from either side, is the GATT server disconnecting.
        private async Task ReadLink(TcpClient link)
        {
            // Reads up to 512 bytes at a time and copies each chunk out, so handlers get their own
            // array while the buffer is reused. For example, 1000 bytes sent at once may arrive as
            // events of 512 and 488 bytes.
            var buffer = new byte[512];
            try
            {
                int count;
                // ReadAsync returns 0 when the peer closes its side, which ends the loop.
                while ((count = await link.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    Notifying?.RaiseValueChanged(buffer.Take(count).ToArray());
                }
            }
            catch (Exception)
            {
                // a closed link ends the read
            }
            // Reached after both a clean end and an exception, so every link that ends is
            // disposed, _link is cleared, and GattServerDisconnected is raised.
            link.Dispose();
            _link = null;
            _device.RaiseDisconnected();
        }
    }

    public class GattService
    {
        private readonly List<GattCharacteristic> _characteristics = new List<GattCharacteristic>();

        internal GattService(RemoteGattServer server, StandInDevice entry)
        {
            // Guid.Parse throws FormatException if the file's service, read or write value is not
            // a GUID.
            Uuid = new BluetoothUuid(Guid.Parse(entry.Service));
            _characteristics.Add(new GattCharacteristic(server, Guid.Parse(entry.Read)));
            // When read and write name the same id, one characteristic serves both and the service
            // lists just one characteristic.
            if (Guid.Parse(entry.Write) != Guid.Parse(entry.Read))
            {
                _characteristics.Add(new GattCharacteristic(server, Guid.Parse(entry.Write)));
            }
        }

        public BluetoothUuid Uuid { get; }

        public Task<IReadOnlyList<GattCharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<GattCharacteristic>>(_characteristics);
        }
    }

    public class GattCharacteristic
    {
        private readonly RemoteGattServer _server;

        internal GattCharacteristic(RemoteGattServer server, Guid uuid)
        {
            _server = server;
            Uuid = new BluetoothUuid(uuid);
        }

        public BluetoothUuid Uuid { get; }
        public event EventHandler<GattCharacteristicValueChangedEventArgs> CharacteristicValueChanged;

        public Task StartNotificationsAsync()
        {
            // A server has only one notifying characteristic at a time; starting another replaces
            // it.
            _server.Notifying = this;
            return Task.CompletedTask;
        }

        public Task StopNotificationsAsync()
        {
            // Stopping a characteristic that is not the current one leaves the current one in
            // place.
            if (_server.Notifying == this)
            {
                _server.Notifying = null;
            }
            return Task.CompletedTask;
        }

        public Task WriteValueWithResponseAsync(byte[] value)
        {
            // Goes straight to the TCP link, so the bytes reach the peer whichever characteristic
            // is written.
            return _server.WriteAsync(value);
        }

        internal void RaiseValueChanged(byte[] value)
        {
            CharacteristicValueChanged?.Invoke(this, new GattCharacteristicValueChangedEventArgs(value));
        }
    }

    public class GattCharacteristicValueChangedEventArgs : EventArgs
    {
        internal GattCharacteristicValueChangedEventArgs(byte[] value)
        {
            Value = value;
        }

        public byte[] Value { get; }
    }

    // The devices file: { "radio": "on|off|none", "devices": [ ... ] }; no file is no radio.
    internal class StandInFile
    {
        /// <summary>
        /// These defaults apply when BLUETOOTH_STANDIN is unset or the JSON leaves out a key: no
        /// radio and no devices.
        /// </summary>
        public string Radio { get; set; } = "none";
        public List<StandInDevice> Devices { get; set; } = new List<StandInDevice>();

        public IEnumerable<StandInDevice> LeDevices()
        {
            // When the radio is anything but "on", no LE device is visible. Classic entries are
            // never returned here.
            return Radio == "on" ? Devices.Where(d => d.Kind == "le") : Enumerable.Empty<StandInDevice>();
        }

        public static StandInFile Load()
        {
            var path = Environment.GetEnvironmentVariable("BLUETOOTH_STANDIN");
            if (string.IsNullOrEmpty(path))
            {
                return new StandInFile();
            }
            // Property names match without regard to case, so the file's lower-case keys bind to
            // these properties. The named file must exist, or File.ReadAllText throws.
            return JsonSerializer.Deserialize<StandInFile>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }

    internal class StandInDevice
    {
        public string Address { get; set; }
        /// <summary>
        /// Defaults to empty, so an entry without a name still has a non-null Name.
        /// </summary>
        public string Name { get; set; } = "";
        public string Kind { get; set; }
        public int Port { get; set; }
        public string Service { get; set; }
        public string Read { get; set; }
        public string Write { get; set; }
    }
}
