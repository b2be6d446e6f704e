/*
 * Discovers classic Bluetooth devices by running two device watchers together, one for unpaired
 * and one for paired devices, which share the same handlers. Each added entry's id is searched for
 * colon-separated addresses, and the second match is resolved to a BluetoothDevice. That device is
 * deduplicated by address under a lock and reported once per scan as a DeviceClassic. StartScan
 * clears the seen set, arms an optional one-shot timer and starts both watchers, and StopScan or
 * the timer stops them again. Scan status comes from StartScan and from each watcher's Stopped
 * event, while property updates are passed on raw by id.
 */
using BluetoothFramework.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BluetoothFramework.Bluetooth.Classic
{
    /// <summary>
    /// Raised with a new wrapper around the resolved device, once per address per scan.
    /// </summary>
    internal delegate void DeviceClassicEventHandler(DeviceClassic device);

    /// <summary>
    /// Carries a watcher entry's id and the properties changed in that update, as the
    /// DeviceInformationUpdate gives them.
    /// </summary>
    internal delegate void DeviceClassicUpdateEventHandler(string id, IReadOnlyDictionary<string, object> data);

    internal class BluetoothClassic
    {
        public event DeviceClassicEventHandler OnDeviceFoundEvent;

        public event DeviceClassicUpdateEventHandler OnDeviceUpdateEvent;

        public event InternalOnScanStatusChanged OnScanStatusChangedEvent;

        /// <summary>
        /// The two watchers differ only in their pairing-state selector; Added, Stopped and Updated
        /// are the same handlers on both.
        /// </summary>
        private DeviceWatcher _unpairedWatcher;
        private DeviceWatcher _pairedWatcher;

        /// <summary>
        /// A one-shot timer that stops both watchers. It is null when no timeout is armed, and
        /// StartScan and StopScan replace or clear it.
        /// </summary>
        private System.Timers.Timer _timeoutTimer;

        /// <summary>
        /// Addresses already reported in the current scan; cleared when a scan starts, so every
        /// device is reported again in a new scan.
        /// </summary>
        private HashSet<UInt64> address;

        public BluetoothClassic()
        {
            address = new HashSet<UInt64>();
            _unpairedWatcher = DeviceInformation.CreateWatcher(BluetoothDevice.GetDeviceSelectorFromPairingState(false));
            _unpairedWatcher.Added += WatcherAdded;
            _unpairedWatcher.Stopped += Watcher_Stopped;
            _unpairedWatcher.Updated += Watcher_Updated;

            _pairedWatcher = DeviceInformation.CreateWatcher(BluetoothDevice.GetDeviceSelectorFromPairingState(true));
            _pairedWatcher.Added += WatcherAdded;
            _pairedWatcher.Stopped += Watcher_Stopped;
            _pairedWatcher.Updated += Watcher_Updated;
        }

        /// <summary>
        /// Updates are forwarded as they come, with no address lookup and no check against the set
        /// of reported devices.
        /// </summary>
        private void Watcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            OnDeviceUpdateEvent?.Invoke(args.Id, args.Properties);
        }

        /// <summary>
        /// Runs once for each watcher that stops. It reports Stopped only if neither watcher's
        /// status is Started at that moment; otherwise it reports Started again, so listeners can
        /// see Started before the final Stopped.
        /// </summary>
        private void Watcher_Stopped(DeviceWatcher sender, object args)
        {
            if (_unpairedWatcher.Status != DeviceWatcherStatus.Started
                && _pairedWatcher.Status != DeviceWatcherStatus.Started)
            {
                OnScanStatusChangedEvent?.Invoke(ScanStatus.Stopped);
            }
            else
            {
                OnScanStatusChangedEvent?.Invoke(ScanStatus.Started);
            }
        }

        private void WatcherAdded(DeviceWatcher sender, DeviceInformation args)
        {
            // Matches six groups of one or two hex digits joined by colons. For example,
            // "01:02:03:04:05:06" becomes "010203040506" once the colons are removed, and base 16
            // gives 0x010203040506.
            var pattern = "([0-9a-fA-F]{1,2}:){5}[0-9a-fA-F]{1,2}";

            var matches = Regex.Matches(args.Id, pattern);

            // The second match is taken as the device address, and ids with fewer than two matches
            // are skipped without any report.
            if (matches.Count > 1)
            {
                // The lookup is asynchronous; a failed or canceled lookup, or one that returns
                // null, is dropped.
                BluetoothDevice.FromBluetoothAddressAsync(Convert.ToUInt64(matches[1].Value.Replace(":", ""), 16)).Completed = (info, status) =>
                {
                    if (status == AsyncStatus.Completed && info.GetResults() != null)
                    {
                        var device = info.GetResults();
                        // A device seen by both watchers, or seen again, passes this check only
                        // the first time; both watchers' callbacks run on pool threads.
                        lock (address)
                        {
                            if (address.Contains(device.BluetoothAddress))
                            {
                                return;
                            }
                            address.Add(device.BluetoothAddress);
                        }
                        // Raised outside the lock, so a slow listener does not hold up the other
                        // watcher's callbacks.
                        OnDeviceFoundEvent?.Invoke(new DeviceClassic(device));
                    }
                };
            }
        }

        /// <summary>
        /// Timeout is in milliseconds; the default 20000 is 20 s. A value of 0 or less scans until
        /// StopScan. Returns false if a scan is already running, judged by the unpaired watcher
        /// alone: Started, or EnumerationCompleted once its first pass is done.
        /// </summary>
        public bool StartScan(int timeout = 20000)
        {
            if (_unpairedWatcher.Status == DeviceWatcherStatus.Started
                || _unpairedWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                return false;
            }
            // Lookups from an earlier scan can still finish on pool threads, so clearing takes the
            // same lock as the check in WatcherAdded.
            lock (address)
            {
                address.Clear();
            }
            // Any timer left from an earlier scan is dropped before a new one is armed.
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
            if (timeout > 0)
            {
                // AutoReset false makes the timer fire once, so a 20000 ms timeout stops the scan
                // a single time, 20 s after start.
                _timeoutTimer = new System.Timers.Timer(timeout) { AutoReset = false };
                _timeoutTimer.Elapsed += _timeoutTimer_Elapsed;
                _timeoutTimer.Start();
            }

            _unpairedWatcher.Start();
            _pairedWatcher.Start();
            // Started is reported here directly; the watchers raise no event when they start.
            OnScanStatusChangedEvent?.Invoke(ScanStatus.Started);
            return true;
        }

        public void StopScan()
        {
            // Uses the same running check as StartScan, so calling it when no scan is running does
            // nothing.
            if (_unpairedWatcher.Status != DeviceWatcherStatus.Started
                && _unpairedWatcher.Status != DeviceWatcherStatus.EnumerationCompleted)
            {
                return;
            }

            // Stopped is not reported here; it comes later, from Watcher_Stopped.
            _unpairedWatcher.Stop();
            _pairedWatcher.Stop();

            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
        }

        /// <summary>
        /// Runs on a timer thread. It stops the watchers only if a scan is still running, and it
        /// leaves the timer object for the next StartScan or StopScan to dispose.
        /// </summary>
        private void _timeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_unpairedWatcher.Status != DeviceWatcherStatus.Started
                && _unpairedWatcher.Status != DeviceWatcherStatus.EnumerationCompleted)
            {
                return;
            }
            _unpairedWatcher.Stop();
            _pairedWatcher.Stop();
        }
    }
}
