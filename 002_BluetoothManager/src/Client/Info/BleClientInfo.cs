/*
 * Copies a BLE device's id and name at construction, for use in scan results, with the type fixed
 * to Ble.
 */
using InTheHand.Bluetooth;
using BluetoothManager.Types;

namespace BluetoothManager.Client.Info
{
    internal class BleClientInfo : IBluetoothClientInfo
    {
        public BluetoothType Type => BluetoothType.Ble;
        public string Id { get; }
        public string Name { get; }

        public BleClientInfo(BluetoothDevice device)
        {
            this.Id = device.Id;
            this.Name = device.Name;
        }
    }
}
