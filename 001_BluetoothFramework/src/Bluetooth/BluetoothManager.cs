/*
 * Runs an LE scanner and a classic scanner side by side and merges them into one device-discovery
 * feed and one scan-status feed. Found devices from either scanner pass through a handler that
 * drops nameless ones. Under a lock on a shared address set, it also drops any address already
 * reported in the current scan. Per-scanner status changes are stored separately and folded into
 * one ScanStatus, which is raised only when both agree. CheckBluetoothStatus reports the radio
 * state on its own event.
 */
using System.Collections.Generic;
using System.Linq;
using BluetoothFramework.Bluetooth.Classic;
using BluetoothFramework.Bluetooth.LE;
using BluetoothFramework.Bluetooth.Session;
using BluetoothFramework.Types;
using Windows.Devices.Radios;

namespace BluetoothFramework.Bluetooth
{
    public class BluetoothManager : IBluetoothManager
    {
        /// <summary>
        /// Internal, so callers get instances through Create. All three statuses start as Stopped,
        /// which the fold in OnScanStatusChanged relies on. Each per-scanner lambda drops a repeat
        /// of the status it already stored.
        /// </summary>
        internal BluetoothManager()
        {
            LEScanStatus = ScanStatus.Stopped;
            ClassicScanStatus = ScanStatus.Stopped;
            ScanStatus = ScanStatus.Stopped;

            BluetoothLe = new BluetoothLE();
            BluetoothLe.OnDeviceFoundEvent += BluetoothLE_OnDeviceFoundEvent;
            BluetoothLe.OnScanStatusChangedEvent += status =>
            {
                if (LEScanStatus != status)
                {
                    LEScanStatus = status;
                    OnScanStatusChanged(status);
                }
            };

            BluetoothClassic = new BluetoothClassic();
            BluetoothClassic.OnDeviceFoundEvent += BluetoothClassic_OnDeviceFoundEvent;
            BluetoothClassic.OnScanStatusChangedEvent += status =>
            {
                if (ClassicScanStatus != status)
                {
                    ClassicScanStatus = status;
                    OnScanStatusChanged(status);
                }
            };
        }

        private BluetoothLE BluetoothLe { get; }
        private BluetoothClassic BluetoothClassic { get; }
        private ScanStatus LEScanStatus { get; set; }
        private ScanStatus ClassicScanStatus { get; set; }

        public ScanStatus ScanStatus { get; private set; }

        /// <summary>
        /// Addresses already reported in the current scan, shared by both scanners, so a device
        /// seen as both LE and classic is reported only once. Both report on their own threads, so
        /// it is used under its lock.
        /// </summary>
        private readonly HashSet<ulong> address = new HashSet<ulong>();

        public static IBluetoothManager Create()
        {
            return new BluetoothManager();
        }

        /// <summary>
        /// Raises the combined status only when both scanners hold the same value. Example: after
        /// Scan, LE reports Started while classic is still Stopped, so nothing is raised; when
        /// classic reports Started, both match and Started fires. Stopping works the same way, so
        /// the combined Stopped waits for the later of the two scanners.
        /// </summary>
        private void OnScanStatusChanged(ScanStatus scanStatus)
        {
            if (ClassicScanStatus == LEScanStatus)
            {
                ScanStatus = scanStatus;
                OnOnScanStatusChangedEventHandler(ScanStatus);
            }
        }

        private void BluetoothClassic_OnDeviceFoundEvent(DeviceClassic device)
        {
            // A nameless device never enters the address set, so a later sighting of the same
            // address with a name is still reported.
            if (string.IsNullOrEmpty(device.Name))
            {
                return;
            }

            lock (address)
            {
                if (address.Contains(device.Address))
                {
                    return;
                }

                address.Add(device.Address);
            }
            OnOnDeviceFoundEventHandler(device);
        }

        /// <summary>
        /// Same filtering as the classic handler; whichever scanner reports an address first wins.
        /// </summary>
        private void BluetoothLE_OnDeviceFoundEvent(DeviceLE device)
        {
            if (string.IsNullOrEmpty(device.Name))
            {
                return;
            }

            lock (address)
            {
                if (address.Contains(device.Address))
                {
                    return;
                }

                address.Add(device.Address);
            }
            OnOnDeviceFoundEventHandler(device);
        }

        public void Scan()
        {
            // Default timeout of 30000 ms, passed to both scanners.
            Scan(30000);
        }

        public void Scan(int timeout)
        {
            // Clearing first lets devices from a previous scan be reported again. The LE scanner
            // returns false without restarting when it is already running, and that result is not
            // checked here.
            lock (address)
            {
                address.Clear();
            }
            BluetoothLe.StartScan(timeout);
            BluetoothClassic.StartScan(timeout);
        }

        public void StopScan()
        {
            // Only asks both scanners to stop; the combined Stopped comes later from their status
            // events.
            BluetoothLe.StopScan();
            BluetoothClassic.StopScan();
        }

        public event OnDeviceFound OnDeviceFoundEventHandler;

        public event OnScanStatusChanged OnScanStatusChangedEventHandler;

        public event OnBluetoothStatusChanged OnBluetoothStatusChangedHandler;

        protected virtual void OnOnDeviceFoundEventHandler(ISession session)
        {
            OnDeviceFoundEventHandler?.Invoke(this, session);
        }

        protected virtual void OnOnScanStatusChangedEventHandler(ScanStatus scanStatus)
        {
            OnScanStatusChangedEventHandler?.Invoke(this, scanStatus);
        }

        protected virtual void OnOnBluetoothStatusChangedHandler(IBluetoothManager manager,
            BluetoothStatus bluetoothstatus)
        {
            OnBluetoothStatusChangedHandler?.Invoke(manager, bluetoothstatus);
        }

        /// <summary>
        /// Returns at once; the result arrives later through OnBluetoothStatusChangedHandler from
        /// the async completion. No Bluetooth radio in the list gives NotSupported, as does a
        /// lookup that did not complete. A radio in state On gives Enable, and any other state
        /// gives Disable.
        /// </summary>
        public void CheckBluetoothStatus()
        {
            Radio.GetRadiosAsync().Completed = (info, status) =>
            {
                if (status == Windows.Foundation.AsyncStatus.Completed)
                {
                    var bluetooth =
                        info.GetResults().FirstOrDefault(radio => radio.Kind == RadioKind.Bluetooth);

                    var isBluetoothOn = bluetooth != null && bluetooth.State == RadioState.On;
                    if (bluetooth == null)
                    {
                        OnOnBluetoothStatusChangedHandler(this, BluetoothStatus.NotSupported);
                    }
                    else
                    {
                        if (isBluetoothOn)
                        {
                            OnOnBluetoothStatusChangedHandler(this, BluetoothStatus.Enable);
                        }
                        else
                        {
                            OnOnBluetoothStatusChangedHandler(this, BluetoothStatus.Disable);
                        }
                    }
                }
                else
                {
                    OnOnBluetoothStatusChangedHandler(this, BluetoothStatus.NotSupported);
                }
            };
        }
    }
}
