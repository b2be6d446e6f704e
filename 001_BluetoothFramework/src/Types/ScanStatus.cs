/*
 * The two scan states passed with scan status events: Started or Stopped.
 */
namespace BluetoothFramework.Types
{
    public enum ScanStatus
    {
        Started,
        Stopped
    }
}
