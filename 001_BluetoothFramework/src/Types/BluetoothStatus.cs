/*
 * Lists the Bluetooth adapter states: disabled, enabled, or not supported.
 */
namespace BluetoothFramework.Types
{
    public enum BluetoothStatus
    {
        Disable,
        Enable,
        NotSupported
    }
}
