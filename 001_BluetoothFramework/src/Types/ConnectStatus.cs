/*
 * Session link states; DeviceClassic starts at Disconnect and never sets None.
 */
namespace BluetoothFramework.Types
{
    public enum ConnectStatus
    {
        None,
        Disconnect,
        Connecting,
        Connected,
        Error
    }
}
