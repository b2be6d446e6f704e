// Stand-in for Windows.Devices.Enumeration: a watcher over the classic devices of the devices file
// (see StandIn.cs).
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using WinRTStandIn;

namespace Windows.Devices.Enumeration
{
    public enum DeviceAccessStatus
    {
        Allowed,
        DeniedBySystem
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopped
    }

    public sealed class DeviceInformationPairing
    {
        internal DeviceInformationPairing(bool isPaired)
        {
            IsPaired = isPaired;
        }

        public bool IsPaired { get; }
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(DeviceEntry entry)
        {
            // Shaped like a classic device id: the radio's address, then the device's.
            Id = $"Bluetooth#Bluetooth{DevicesFile.RadioAddress}-{entry.Address}";
            Pairing = new DeviceInformationPairing(entry.Paired);
        }

        public string Id { get; }

        public DeviceInformationPairing Pairing { get; }

        /// <summary>The filter is one of BluetoothDevice.GetDeviceSelectorFromPairingState's.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter) => new DeviceWatcher(aqsFilter.EndsWith("True"));
    }

    /// <summary>Never raised by the stand-in: the devices file holds no changing properties.</summary>
    public sealed class DeviceInformationUpdate
    {
        public string Id { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public sealed class DeviceWatcher
    {
        private readonly bool _paired;

        internal DeviceWatcher(bool paired)
        {
            _paired = paired;
        }

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

#pragma warning disable CS0067 // Never raised: see DeviceInformationUpdate.
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
#pragma warning restore CS0067

        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        /// <summary>
        /// Reports each visible classic device of its pairing state once, on another thread; after
        /// that first pass the watcher goes on as EnumerationCompleted until Stop.
        /// </summary>
        public void Start()
        {
            Status = DeviceWatcherStatus.Started;
            Task.Run(() =>
            {
                foreach (var entry in DevicesFile.Visible("classic"))
                {
                    if (entry.Paired == _paired && Status == DeviceWatcherStatus.Started)
                    {
                        Added?.Invoke(this, new DeviceInformation(entry));
                    }
                }
                lock (this)
                {
                    if (Status == DeviceWatcherStatus.Started)
                    {
                        Status = DeviceWatcherStatus.EnumerationCompleted;
                    }
                }
            });
        }

        public void Stop()
        {
            lock (this)
            {
                Status = DeviceWatcherStatus.Stopped;
            }
            Task.Run(() => Stopped?.Invoke(this, null));
        }
    }
}
