/*
 * Declares the internal callback type that carries one found DeviceLE.
 */
namespace BluetoothFramework.Bluetooth.LE
{
    internal delegate void DeviceELEventHandler(DeviceLE device);
}
