/*
 * Describes a GATT service and the UUIDs of its read and write characteristics, each parsed into a
 * Guid once; a malformed string makes the constructor throw. Bluetooth.BleConnect matches services
 * against the two static presets, and one preset uses the same UUID for reading and writing.
 */
using System;

namespace BluetoothManager.Data
{
    public class BleServices
    {
        public BleServices(string serviceId, string readCharId, string writeCharId)
        {
            ServiceId = Guid.Parse(serviceId);
            ReadCharId = Guid.Parse(readCharId);
            WriteCharId = Guid.Parse(writeCharId);
        }
        public static BleServices Nordic_nRF { get; } = new BleServices("6e400001-b5a3-f393-e0a9-e50e24dcca9e", "6e400003-b5a3-f393-e0a9-e50e24dcca9e", "6e400002-b5a3-f393-e0a9-e50e24dcca9e");

        public static BleServices TI_CC254X { get; } = new BleServices("0000ffe0-0000-1000-8000-00805f9b34fb", "0000ffe1-0000-1000-8000-00805f9b34fb", "0000ffe1-0000-1000-8000-00805f9b34fb");

        public Guid ServiceId { get; }
        public Guid ReadCharId { get; }
        public Guid WriteCharId { get; }
    }
}
