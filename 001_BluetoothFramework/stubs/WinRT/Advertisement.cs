// Stand-in for Windows.Devices.Bluetooth.Advertisement: advertisements of the LE devices of the
// devices file (see StandIn.cs).
using System.Threading.Tasks;
using Windows.Foundation;
using WinRTStandIn;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Active
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopped
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress)
        {
            BluetoothAddress = bluetoothAddress;
        }

        public ulong BluetoothAddress { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        /// <summary>
        /// Each Start increments this counter and its loop keeps the value it got, so a second
        /// Start ends the earlier loop. For example, the first Start runs with 1 and a later Start
        /// sets 2, so the first loop sees 1 != 2 and exits.
        /// </summary>
        private int _scan;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        /// <summary>
        /// Every visible LE device advertises every 100 ms, on another thread, until Stop. With the
        /// radio not on, the watcher stops at once.
        /// </summary>
        public void Start()
        {
            // The devices file is read again here, so a radio of "off" or "none" stops the
            // watcher. Callers then get Stopped and no Received, and Status is Stopped rather than
            // Started.
            if (DevicesFile.Load().Radio != "on")
            {
                Stop();
                return;
            }
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            var scan = ++_scan;
            Task.Run(async () =>
            {
                // The loop checks its condition before each pass, so after Stop or a newer Start
                // it exits once the pending 100 ms delay ends.
                while (Status == BluetoothLEAdvertisementWatcherStatus.Started && scan == _scan)
                {
                    // Visible re-reads the file on every pass, so added or removed devices show up
                    // on the next pass. If the radio turns off, the passes go on with nothing to
                    // report.
                    foreach (var entry in DevicesFile.Visible("le"))
                    {
                        // Received is raised on a pool thread, once for each device on every pass,
                        // so handlers see the same address again and again.
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(entry.BluetoothAddress));
                    }
                    await Task.Delay(100);
                }
            });
        }

        public void Stop()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            // Stopped is raised through Task.Run, so handlers run after Stop returns and not on
            // the caller's thread. It is raised even for a watcher that never started.
            Task.Run(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs()));
        }
    }
}
