/*
 * The public contract for a scan manager: it starts a scan with or without a timeout, stops it,
 * checks the adapter, and raises events for found sessions, scan status and Bluetooth status. The
 * public delegates pass the manager along with the value.
 */
using BluetoothFramework.Bluetooth.Session;
using BluetoothFramework.Types;

namespace BluetoothFramework.Bluetooth
{
    public delegate void OnDeviceFound(IBluetoothManager manager, ISession session);

    public delegate void OnScanStatusChanged(IBluetoothManager manager, ScanStatus scanStatus);

    /// <summary>
    /// The internal form that carries no manager; BluetoothClassic raises its scan status through
    /// it.
    /// </summary>
    internal delegate void InternalOnScanStatusChanged(ScanStatus scanStatus);

    public delegate void OnBluetoothStatusChanged(IBluetoothManager manager, BluetoothStatus bluetoothStatus);

    public interface IBluetoothManager
    {
        ScanStatus ScanStatus { get; }

        void Scan();

        void Scan(int timeout);

        void StopScan();

        void CheckBluetoothStatus();

        event OnDeviceFound OnDeviceFoundEventHandler;

        event OnScanStatusChanged OnScanStatusChangedEventHandler;

        event OnBluetoothStatusChanged OnBluetoothStatusChangedHandler;
    }
}
