/*
 * Tests the Bluetooth class of BluetoothManager over InTheHand.Bluetooth types, which take their
 * radio and devices from a JSON file named by BLUETOOTH_STANDIN. Devices writes a new temp file
 * holding one classic entry and one LE entry called "UART", then points the variable at it. Peer
 * opens a loopback listener whose port goes into the LE entry, so a connected client's writes land
 * on the accepted socket and that socket's writes come back as OnDataReceived. Connected chains
 * these steps for the tests that need a working link. Every wait is bounded, so a stall fails the
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BluetoothManager.Client;
using BluetoothManager.Types;
using InTheHand.Bluetooth;
using Xunit;

// Every test sets BLUETOOTH_STANDIN, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluetoothManager.Tests
{
    public class BluetoothTests
    {
        /// <summary>
        /// Ids of the two layouts the connect theory expects to succeed; under TI, one
        /// characteristic both reads and writes.
        /// </summary>
        private const string Nordic = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        private const string NordicRead = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        private const string NordicWrite = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        private const string TI = "0000ffe0-0000-1000-8000-00805f9b34fb";
        private const string TIChar = "0000ffe1-0000-1000-8000-00805f9b34fb";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        // Writes a devices file with one classic and one LE device and points the stand-in at it.
        private static void Devices(string radio, string address, int port, string service = Nordic,
            string read = NordicRead, string write = NordicWrite)
        {
            // Each call writes a new file, so no test reads a file that an earlier test wrote.
            var path = Path.Combine(Path.GetTempPath(), $"bt-{Guid.NewGuid():N}.json");
            // In this verbatim interpolated string, doubled braces and doubled quotes come out as
            // literal JSON braces and quotes.
            File.WriteAllText(path, $@"{{ ""radio"": ""{radio}"", ""devices"": [
                {{ ""address"": ""00:11:22:33:44:55"", ""name"": ""HC-05"", ""kind"": ""classic"", ""paired"": true, ""port"": 1 }},
                {{ ""address"": ""{address}"", ""name"": ""UART"", ""kind"": ""le"", ""port"": {port},
                   ""service"": ""{service}"", ""read"": ""{read}"", ""write"": ""{write}"" }} ] }}");
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", path);
        }

        private static TcpListener Peer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        private static async Task<byte[]> Read(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(Wait);
            return buffer;
        }

        // Connects to a Nordic UART device played by the returned peer.
        private static async Task<(IBluetoothClient, TcpClient)> Connected(string address)
        {
            // The accept starts before ConnectTo, so the socket returned is the one the client
            // opens. Stopping the listener afterwards leaves the accepted socket open.
            var listener = Peer();
            Devices("on", address, Port(listener));
            var accept = listener.AcceptTcpClientAsync();
            var client = await new Bluetooth().ConnectTo(BluetoothType.Ble, address);
            var peer = await accept.WaitAsync(Wait);
            listener.Stop();
            return (client, peer);
        }

        [Theory]
        [InlineData("on", 1)]
        [InlineData("none", 0)]
        public async Task ScanClients_CallsBackOnceWithTheBleDevicesTheRadioHears(string radio, int count)
        {
            // Port 1 is enough here, because this test only scans and never connects.
            Devices(radio, "C0:FF:EE:00:01:01", 1);
            var result = new TaskCompletionSource<List<IBluetoothClientInfo>>();

            new Bluetooth().ScanClients(list => result.SetResult(list));

            var clients = await result.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(count, clients.Count);
            // With "none" the list is empty and Assert.All passes on no items. With "on", only the
            // LE entry may come back, with its address as Id and its name, and the classic entry
            // must be absent.
            Assert.All(clients, c => Assert.Equal((BluetoothType.Ble, "C0:FF:EE:00:01:01", "UART"), (c.Type, c.Id, c.Name)));
        }

        [Fact]
        public async Task ReloadBleDevices_LetsAnUnscannedDeviceResolve()
        {
            Devices("on", "C0:FF:EE:00:02:01", 1);
            // Each test uses its own address because addresses seen by any earlier scan stay
            // resolvable for the rest of the run. Before any scan, this one resolves to null.
            Assert.Null(await BluetoothDevice.FromIdAsync("C0:FF:EE:00:02:01"));

            new Bluetooth().ReloadBleDevices();

            Assert.NotNull(await BluetoothDevice.FromIdAsync("C0:FF:EE:00:02:01"));
        }

        // The devices are not scanned before, so each connect that works resolves only after the rescan.
        [Theory]
        [InlineData("C0:FF:EE:00:03:01", Nordic, NordicRead, NordicWrite, true)]
        [InlineData("C0:FF:EE:00:03:02", TI, TIChar, TIChar, true)]
        [InlineData("C0:FF:EE:00:03:03", "0000180d-0000-1000-8000-00805f9b34fb", NordicRead, NordicWrite, false)]
        [InlineData("C0:FF:EE:00:03:04", Nordic, NordicRead, NordicRead, false)]
        [InlineData("C0:FF:EE:99:99:99", Nordic, NordicRead, NordicWrite, false)]
        public async Task ConnectTo_Ble_NeedsAKnownDeviceWithBothCharacteristicsOfALayout(string address,
            string service, string read, string write, bool connects)
        {
            var listener = Peer();
            // The file's LE address is built from the last digit of the row's address. The
            // 99:99:99 row therefore writes C0:FF:EE:00:03:09 and asks for an address that is not
            // in the file.
            Devices("on", "C0:FF:EE:00:03:0" + address[^1], Port(listener), service, read, write);
            var accept = listener.AcceptTcpClientAsync();

            var client = await new Bluetooth().ConnectTo(BluetoothType.Ble, address);

            // Rows three and four fail for different reasons. Row three has a service outside both
            // layouts. Row four gives write the same id as read, so only one characteristic is
            // built and the Nordic layout lacks its write characteristic.
            Assert.Equal(connects, client != null);
            if (connects)
            {
                var received = new TaskCompletionSource<byte[]>();
                client.OnDataReceived += data => received.TrySetResult(data);
                (await accept.WaitAsync(Wait)).GetStream().Write(Encoding.ASCII.GetBytes("ok"));
                Assert.Equal("ok", Encoding.ASCII.GetString(await received.Task.WaitAsync(Wait)));
                client.Close();
            }
            else if (accept.Wait(1000))
            {
                // A device reached but offering no layout is let go.
                Assert.Equal(0, await (await accept).GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(Wait));
            }
            listener.Stop();
        }

        [Fact]
        public async Task ConnectTo_Ble_DeviceNobodyPlaysGivesNull()
        {
            // Takes a free port and then releases it, so the file names a port where nothing
            // listens and the TCP connect is refused.
            var listener = Peer();
            var port = Port(listener);
            listener.Stop();
            Devices("on", "C0:FF:EE:00:04:01", port);

            Assert.Null(await new Bluetooth().ConnectTo(BluetoothType.Ble, "C0:FF:EE:00:04:01"));
        }

        [Fact]
        public async Task BleClient_WritesReceivesAndCloses()
        {
            var (client, peer) = await Connected("C0:FF:EE:00:05:01");
            var received = new TaskCompletionSource<byte[]>();
            // events counts both data and disconnect events. It must end at 1, the pong, which
            // shows a local Close raises no OnDeviceDisconnect.
            var events = 0;
            client.OnDataReceived += data => { events++; received.TrySetResult(data); };
            client.OnDeviceDisconnect += sender => events++;

            Assert.True(client.Write(Encoding.ASCII.GetBytes("ping")));
            Assert.Equal("ping", Encoding.ASCII.GetString(await Read(peer.GetStream(), 4)));
            peer.GetStream().Write(Encoding.ASCII.GetBytes("pong"));
            Assert.Equal("pong", Encoding.ASCII.GetString(await received.Task.WaitAsync(Wait)));

            client.Close();
            Assert.False(client.IsConnected);
            // A read that returns 0 bytes shows Close shut the TCP link from the client side.
            Assert.Equal(0, await peer.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(Wait));
            peer.Dispose();
            // Gives any late event time to arrive before the count is checked.
            await Task.Delay(200);
            Assert.Equal(1, events);
        }

        [Fact]
        public async Task BleClient_PeerDroppingTheLinkRaisesOnDeviceDisconnect()
        {
            var (client, peer) = await Connected("C0:FF:EE:00:06:01");
            var dropped = new TaskCompletionSource<IBluetoothClient>();
            client.OnDeviceDisconnect += sender => dropped.TrySetResult(sender);

            // Closing the peer's socket ends the link, and the client must report that through
            // OnDeviceDisconnect with itself as sender.
            peer.Dispose();

            Assert.Same(client, await dropped.Task.WaitAsync(Wait));
        }

        [Fact]
        public async Task ConnectTo_Classic_ParsesTheAddressThenReachesThePackage()
        {
            var bluetooth = new Bluetooth();

            // A malformed address must fail with FormatException. A well-formed one may still fail
            // further on, but not with FormatException.
            await Assert.ThrowsAsync<FormatException>(() => bluetooth.ConnectTo(BluetoothType.Classic, "not an address"));
            Assert.IsNotType<FormatException>(await Record.ExceptionAsync(() => bluetooth.ConnectTo(BluetoothType.Classic, "00:11:22:33:44:55")));
        }
    }
}
