/*
 * The public contract for one device link, covering its identity, connect and close, writes, and
 * events that pass the session back with a status or the received bytes.
 */
using BluetoothFramework.Types;

namespace BluetoothFramework.Bluetooth.Session
{
    public delegate void OnConnectStatusChanged(ISession session, ConnectStatus status);

    public delegate void OnDataReceived(ISession session, byte[] data);

    public interface ISession
    {
        ulong Address { get; }

        string Name { get; }

        bool IsPaired { get; }

        BluetoothType BluetoothType { get; }

        ConnectStatus ConnectStatus { get; }

        bool IsConnected { get; }

        void Connect();

        void Close();

        /// <summary>
        /// Returns whether the write went through; DeviceClassic waits up to 5 s for this.
        /// </summary>
        bool Write(byte[] data, bool sendStable = true);

        event OnConnectStatusChanged OnConnectStatusChanged;

        event OnDataReceived OnDataReceived;
    }
}
