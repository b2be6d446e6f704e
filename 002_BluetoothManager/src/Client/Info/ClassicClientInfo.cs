/*
 * Copies a discovered or paired classic device's name and address string. The address string
 * becomes Id, which ConnectTo later parses back into an address.
 */
using InTheHand.Net.Sockets;
using BluetoothManager.Types;

namespace BluetoothManager.Client.Info
{
    internal class ClassicClientInfo : IBluetoothClientInfo
    {
        public BluetoothType Type => BluetoothType.Classic;
        public string Id { get; }
        public string Name { get; }

        public ClassicClientInfo(BluetoothDeviceInfo deviceInfo)
        {
            this.Id = deviceInfo.DeviceAddress.ToString();
            this.Name = deviceInfo.DeviceName;
        }
    }
}
