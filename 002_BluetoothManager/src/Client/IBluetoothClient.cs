/*
 * Defines the common shape of scan results and open connections: IBluetoothClientInfo carries
 * type, id and name, and IBluetoothClient adds connection state, writing, closing and two events,
 * whose delegate types are declared here.
 */
using BluetoothManager.Types;
using InTheHand.Net.Sockets;
using BluetoothManager.Client.Info;
using InTheHand.Bluetooth;
using BluetoothManager.Data;

namespace BluetoothManager.Client
{
    public interface IBluetoothClientInfo
    {
        BluetoothType Type { get; }
        string Id { get; }
        string Name { get; }
    }

    public interface IBluetoothClient : IBluetoothClientInfo
    {
        bool IsConnected { get; }
        void Close();
        bool Write(byte[] data);
        event OnDataReceivedEvent OnDataReceived;
        event OnDeviceDisconnectEvent OnDeviceDisconnect;
    }

    public delegate void OnDataReceivedEvent(byte[] data);
    public delegate void OnDeviceDisconnectEvent(IBluetoothClient sender);
}
