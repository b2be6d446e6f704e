/*
 * Holds one GATT profile: a service UUID plus the read and write characteristic UUIDs, as strings
 * parsed at lookup.
 */
namespace BluetoothFramework.Bluetooth.LE
{
    public class CharId
    {
        public CharId(string serviceId, string readChar, string writeChar)
        {
            ServiceId = serviceId;
            ReadChar = readChar;
            WriteChar = writeChar;
        }

        public string ServiceId { get; }
        public string ReadChar { get; }
        public string WriteChar { get; }
    }
}
