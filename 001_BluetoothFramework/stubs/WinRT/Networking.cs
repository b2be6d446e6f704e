// Stand-in for Windows.Networking(.Sockets): an RFCOMM socket is the classic device's loopback TCP
// link (see StandIn.cs).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using WinRTStandIn;

namespace Windows.Networking
{
    public sealed class HostName
    {
        internal HostName(string bluetoothAddress)
        {
            // The colons are removed and the rest is parsed as hexadecimal. For example,
            // "AA:BB:CC:DD:EE:FF" gives 0xAABBCCDDEEFF; text that is not hex throws
            // FormatException.
            BluetoothAddress = Convert.ToUInt64(bluetoothAddress.Replace(":", ""), 16);
        }

        internal ulong BluetoothAddress { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient _link = new TcpClient();
        /// <summary>
        /// This is set only after a successful connect, so Dropped on a socket that never connected
        /// changes nothing.
        /// </summary>
        private ulong? _address;

        public StreamSocket()
        {
            // One SocketStream serves as both the input and the output stream, so disposing either
            // one disposes the whole socket.
            var stream = new SocketStream(this);
            InputStream = stream;
            OutputStream = stream;
        }

        public IInputStream InputStream { get; }

        public IOutputStream OutputStream { get; }

        /// <summary>Fails when the device is not visible or nobody listens at its port.</summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName) => new AsyncAction(Task.Run(async () =>
        {
            // Find re-reads the devices file. An unseen device faults the task, so Completed
            // reports Error and GetResults rethrows the IOException.
            var entry = DevicesFile.Find("classic", remoteHostName.BluetoothAddress)
                        ?? throw new IOException("The device is not reachable.");
            await _link.ConnectAsync(IPAddress.Loopback, entry.Port);
            _address = entry.BluetoothAddress;
            // Marking the address connected raises ClassicLinks.Changed on another thread, which
            // BluetoothDevice turns into its ConnectionStatusChanged.
            ClassicLinks.Set(entry.BluetoothAddress, true);
        }));

        internal Stream Stream => _link.GetStream();

        /// <summary>The peer closed the link, or this end did.</summary>
        internal void Dropped()
        {
            // Dropped can run twice, for instance on a zero-byte read and then on Dispose.
            // ClassicLinks.Set ignores a state that has not changed, so the second call raises
            // nothing.
            if (_address is ulong address)
            {
                ClassicLinks.Set(address, false);
            }
        }

        public void Dispose()
        {
            _link.Dispose();
            Dropped();
        }
    }

    internal sealed class SocketStream : IInputStream, IOutputStream
    {
        public SocketStream(StreamSocket socket)
        {
            Socket = socket;
        }

        public StreamSocket Socket { get; }

        public void Dispose() => Socket.Dispose();
    }
}
