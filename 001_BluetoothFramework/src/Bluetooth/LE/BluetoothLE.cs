/*
 * Wraps an active-mode LE advertisement watcher to discover named devices, with an optional
 * single-shot timer that stops the scan. Each advertisement triggers an async device lookup by
 * address, and these lookups complete concurrently. A lock on the address set lets each named
 * device be reported once per scan as a DeviceLE. StartScan raises Started itself, while Stopped
 * comes only from the watcher's Stopped event, whether the stop came from StopScan or the timer.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using BluetoothFramework.Types;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace BluetoothFramework.Bluetooth.LE
{
    internal class BluetoothLE
    {
        private readonly BluetoothLEAdvertisementWatcher _watcher;
        private Timer _timeoutTimer;

        public BluetoothLE()
        {
            address = new HashSet<ulong>();
            // Active mode makes the watcher send scan requests, so scan responses are received as
            // well as advertisements.
            _watcher = new BluetoothLEAdvertisementWatcher {ScanningMode = BluetoothLEScanningMode.Active};
            _watcher.Received += _watcher_Received;
            _watcher.Stopped += _watcher_Stopped;
        }

        public event DeviceELEventHandler OnDeviceFoundEvent;
        public event InternalOnScanStatusChanged OnScanStatusChangedEvent;

        private void _watcher_Stopped(BluetoothLEAdvertisementWatcher sender,
            BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            OnScanStatusChangedEvent?.Invoke(ScanStatus.Stopped);
        }

        /// <summary>
        /// Addresses already reported by this scanner; advertisements repeat many times, so this
        /// stops duplicates within a scan. Cleared when a scan starts.
        /// </summary>
        private readonly HashSet<ulong> address;
        private void _watcher_Received(BluetoothLEAdvertisementWatcher sender,
            BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Every advertisement starts a lookup, including repeats from devices already
            // reported; duplicates are filtered only after the lookup completes. A failed or null
            // lookup is dropped without any event.
            BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress)
                .Completed = (info, status) =>
            {
                if (status == Windows.Foundation.AsyncStatus.Completed)
                {
                    if (info.GetResults() != null)
                    {
                        // DeviceLE keeps only the name and address, so the looked-up device is let go.
                        using var device = info.GetResults();
                        if (string.IsNullOrEmpty(device.Name))
                        {
                            return;
                        }

                        // Lookups complete on pool threads, several at once.
                        lock (address)
                        {
                            if (address.Contains(device.BluetoothAddress))
                            {
                                return;
                            }

                            address.Add(device.BluetoothAddress);
                        }
                        OnDeviceFoundEvent?.Invoke(new DeviceLE(device));
                    }
                }
            };
        }

        /// <summary>
        /// Returns false without changes if the watcher is already running. Any previous timer is
        /// disposed before a new one is made, so an old timeout cannot stop this scan. A timeout of
        /// zero or less creates no timer, and the scan then runs until StopScan.
        /// </summary>
        public bool StartScan(int timeout = 20000)
        {
            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return false;
            }

            lock (address)
            {
                address.Clear();
            }
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }

            if (timeout > 0)
            {
                _timeoutTimer = new Timer(timeout) {AutoReset = false};
                _timeoutTimer.Elapsed += _timeoutTimer_Elapsed;
                _timeoutTimer.Start();
            }

            _watcher.Start();
            OnScanStatusChangedEvent?.Invoke(ScanStatus.Started);

            return true;
        }

        public void StopScan()
        {
            if (_watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return;
            }

            // Stopped is not raised here; it comes from the watcher's Stopped event.
            _watcher.Stop();

            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
        }

        /// <summary>
        /// Fires once, since AutoReset is false; the status check skips a watcher that StopScan
        /// already stopped.
        /// </summary>
        private void _timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return;
            }

            _watcher.Stop();
        }
    }
}
