/*
 * Separates classic socket devices from BLE GATT devices.
 */
namespace BluetoothManager.Types
{
    public enum BluetoothType
    {
        Classic,
        Ble
    }
}
