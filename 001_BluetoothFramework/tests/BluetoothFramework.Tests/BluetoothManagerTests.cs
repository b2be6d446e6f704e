/*
 * Exercises BluetoothManager and its ISession objects against devices listed in a JSON file whose
 * path goes in the BLUETOOTH_STANDIN environment variable. A loopback TcpListener plays the far
 * end of every device link. Each test writes the radio state and device list, finds a session by
 * scanning with Discover, subscribes to status or data events, and connects through Connect, which
 * accepts the session's TCP connection on _peer. Every device entry carries _peer's port, so what
 * the session writes arrives on the accepted stream, and what the test writes there comes back as
 * received data. Waits are bounded, mostly at five seconds, so a hang fails the test instead of
 * stalling the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BluetoothFramework.Bluetooth;
using BluetoothFramework.Bluetooth.Session;
using BluetoothFramework.Types;
using Xunit;

// The devices file is named by one environment variable, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluetoothFramework.Tests
{
    /// <summary>
    /// Each test writes the stand-in's devices file and plays the devices with its own listeners.
    /// </summary>
    public class BluetoothManagerTests : IDisposable
    {
        /// <summary>
        /// Service id and read and write characteristic ids of the default LE profile; Device uses
        /// them unless a test passes others.
        /// </summary>
        private const string Nordic = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        private const string NordicRead = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        private const string NordicWrite = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>
        /// Six ASCII bytes ending in a newline, sent in both directions by the write and receive
        /// tests.
        /// </summary>
        private static readonly byte[] Hello = Encoding.ASCII.GetBytes("hello\n");

        /// <summary>
        /// Path.GetTempFileName creates an empty file; Devices overwrites it in each test and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which Port reads back once Start has
        /// run.
        /// </summary>
        private readonly TcpListener _peer = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh file and listener,
        /// and Dispose runs after it.
        /// </summary>
        public BluetoothManagerTests()
        {
            // Started before any device entry is written, because Device reads Port, and only a
            // started listener has its real bound port.
            _peer.Start();
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", _file);
        }

        public void Dispose()
        {
            _peer.Stop();
            File.Delete(_file);
        }

        private int Port => ((IPEndPoint)_peer.LocalEndpoint).Port;

        /// <summary>
        /// Serializes an anonymous object, so the JSON keys are the lower-case member names radio
        /// and devices; calling it with no devices writes an empty list.
        /// </summary>
        private void Devices(string radio, params object[] devices) =>
            File.WriteAllText(_file, JsonSerializer.Serialize(new { radio, devices }));

        /// <summary>
        /// Every entry is paired and points at this test's listener port. By default it uses the
        /// address C0:FF:EE:00:00:01 and the Nordic profile.
        /// </summary>
        private object Device(string kind, string name, string address = "C0:FF:EE:00:00:01", string service = Nordic,
            string read = NordicRead, string write = NordicWrite) =>
            new { address, name, kind, paired = true, port = Port, service, read, write };

        /// <summary>
        /// Polls the condition until it holds or five seconds pass, and returns false on timeout so
        /// Assert.True reports the hang.
        /// </summary>
        private static bool Until(Func<bool> condition) => SpinWait.SpinUntil(condition, 5000);

        /// <summary>Scans until the named device is found, as a caller picks a device to connect.</summary>
        private static ISession Discover(string name)
        {
            // Each call builds its own manager. Found sessions go into a blocking queue and are
            // taken with a five-second wait per item. The loop returns as soon as the name
            // matches, and throws only after five seconds pass with no new session.
            var manager = BluetoothManager.Create();
            var found = new BlockingCollection<ISession>();
            manager.OnDeviceFoundEventHandler += (_, session) => found.Add(session);
            manager.Scan(5000);
            try
            {
                while (found.TryTake(out var session, 5000))
                {
                    if (session.Name == name)
                    {
                        return session;
                    }
                }
                throw new Exception($"{name} was not found");
            }
            finally
            {
                // Runs on both the return and the throw path, so the scan is stopped either way.
                manager.StopScan();
            }
        }

        /// <summary>
        /// Records every status the session reports, in order. The lock guards the list because
        /// events may arrive on another thread; callers read the list only after the status has
        /// settled.
        /// </summary>
        private static List<ConnectStatus> Track(ISession session)
        {
            var statuses = new List<ConnectStatus>();
            session.OnConnectStatusChanged += (_, status) =>
            {
                lock (statuses)
                {
                    statuses.Add(status);
                }
            };
            return statuses;
        }

        /// <summary>Connects and returns the peer's end once the session can write.</summary>
        private async Task<NetworkStream> Connect(ISession session)
        {
            // The accept is requested before Connect, so the stream returned is the one this
            // session opens.
            var accepted = _peer.AcceptTcpClientAsync();
            session.Connect();
            // WaitAsync throws TimeoutException if the session does not dial the listener within
            // five seconds.
            var link = (await accepted.WaitAsync(TimeSpan.FromSeconds(5))).GetStream();
            // The TCP link can exist before the session reports itself connected, so the test
            // waits for IsConnected as well.
            Assert.True(Until(() => session.IsConnected));
            return link;
        }

        /// <summary>
        /// NetworkStream.ReadExactly throws if the peer closes before count bytes arrive, and
        /// ReadTimeout bounds each read at five seconds, so a short or missing reply fails the
        /// test.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            stream.ReadTimeout = 5000;
            stream.ReadExactly(data);
            return data;
        }

        /// <summary>
        /// Each radio word in the file must map to one BluetoothStatus. The result comes through
        /// the event, not a return value.
        /// </summary>
        [Theory]
        [InlineData("on", BluetoothStatus.Enable)]
        [InlineData("off", BluetoothStatus.Disable)]
        [InlineData("none", BluetoothStatus.NotSupported)]
        public void CheckBluetoothStatus_ReportsTheRadio(string radio, BluetoothStatus expected)
        {
            Devices(radio);
            var manager = BluetoothManager.Create();
            var reported = new BlockingCollection<BluetoothStatus>();
            manager.OnBluetoothStatusChangedHandler += (_, status) => reported.Add(status);

            manager.CheckBluetoothStatus();

            Assert.True(reported.TryTake(out var status, 5000));
            Assert.Equal(expected, status);
        }

        [Fact]
        public void Scan_ReportsNamedDevicesOnceEach_AndAgainInANewScan()
        {
            // Six entries. The two unnamed ones must be left out. One address is listed once as le
            // and once as classic, and it must be reported only once.
            Devices("on",
                Device("le", "UART", "C0:FF:EE:00:00:01"),
                Device("le", "", "C0:FF:EE:00:00:02"),
                Device("classic", "HC-05", "00:11:22:33:44:55"),
                Device("classic", "", "00:11:22:33:44:56"),
                Device("le", "Dual", "00:11:22:33:44:57"),
                Device("classic", "Dual", "00:11:22:33:44:57"));
            var manager = BluetoothManager.Create();
            var found = new ConcurrentQueue<string>();
            var statuses = new BlockingCollection<ScanStatus>();
            manager.OnDeviceFoundEventHandler += (_, session) => found.Enqueue(session.Name);
            manager.OnScanStatusChangedEventHandler += (_, status) => statuses.Add(status);

            // Two scans on one manager, with the found queue cleared before each. The same three
            // names must come back both times, so the once-each rule applies per scan.
            foreach (var scan in new[] { 1, 2 })
            {
                found.Clear();
                manager.Scan(1000);

                Assert.True(statuses.TryTake(out var started, 5000));
                Assert.True(statuses.TryTake(out var stopped, 5000));
                Assert.Equal(new[] { ScanStatus.Started, ScanStatus.Stopped }, new[] { started, stopped });
                Assert.Equal(ScanStatus.Stopped, manager.ScanStatus);
                // Sorted with ordinal order because sessions may be reported in any order.
                Assert.Equal(new[] { "Dual", "HC-05", "UART" }, found.OrderBy(name => name, StringComparer.Ordinal));
            }
            // After both scans, no further status event may arrive within half a second.
            Assert.False(statuses.TryTake(out _, 500));
        }

        [Fact]
        public void StopScan_StopsBeforeTheTimeout()
        {
            Devices("on", Device("le", "UART"));
            var manager = BluetoothManager.Create();
            var statuses = new BlockingCollection<ScanStatus>();
            manager.OnScanStatusChangedEventHandler += (_, status) => statuses.Add(status);
            // The 60-second timeout means only StopScan can produce the Stopped status within the
            // five-second wait.
            manager.Scan(60000);
            Assert.True(statuses.TryTake(out _, 5000));
            // The watchers finish their first pass and go on watching.
            Thread.Sleep(500);

            manager.StopScan();

            Assert.True(statuses.TryTake(out var stopped, 5000));
            Assert.Equal(ScanStatus.Stopped, stopped);
        }

        [Theory]
        [InlineData(Nordic, NordicRead, NordicWrite)]
        [InlineData("0000ffe0-0000-1000-8000-00805f9b34fb", "0000ffe1-0000-1000-8000-00805f9b34fb", "0000ffe1-0000-1000-8000-00805f9b34fb")]
        [InlineData("0000fff0-0000-1000-8000-00805f9b34fb", "0000fff4-0000-1000-8000-00805f9b34fb", "0000fff1-0000-1000-8000-00805f9b34fb")]
        public async Task ConnectLE_KnownProfile_ConnectingThenConnected(string service, string read, string write)
        {
            // Three accepted service, read and write layouts; in the second row read and write are
            // the same characteristic id.
            Devices("on", Device("le", "UART", service: service, read: read, write: write));
            var session = Discover("UART");
            var statuses = Track(session);

            var link = await Connect(session);

            // Write can return false right after connecting, while the LE session is still finding
            // its characteristics, so it is retried until it succeeds.
            Assert.True(Until(() => session.Write(Hello)));
            // Exactly two statuses, in this order, must be reported up to this point.
            Assert.Equal(new[] { ConnectStatus.Connecting, ConnectStatus.Connected }, statuses);
            session.Close();
        }

        [Fact]
        public async Task ConnectLE_NoKnownProfile_EndsInError()
        {
            // The same id serves as service, read and write, and it matches none of the layouts
            // the previous theory accepts.
            var other = "0000180d-0000-1000-8000-00805f9b34fb";
            Devices("on", Device("le", "Heart", service: other, read: other, write: other));
            var session = Discover("Heart");

            session.Connect();
            // The device does accept the TCP link, so the Error status comes from the profile
            // check rather than from an unreachable device.
            using var link = await _peer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));

            Assert.True(Until(() => session.ConnectStatus == ConnectStatus.Error));
            Assert.False(session.Write(Hello));
        }

        [Fact]
        public async Task ConnectClassic_ThroughAccessServiceAndSocket_Connected_OrErrorWithNoListener()
        {
            Devices("on", Device("classic", "HC-05", "00:11:22:33:44:55"));
            var session = Discover("HC-05");
            var statuses = Track(session);

            await Connect(session);
            session.Close();
            // Only the first two statuses are checked, because Close reports more after Connected.
            Assert.Equal(new[] { ConnectStatus.Connecting, ConnectStatus.Connected }, statuses.Take(2));

            // With the listener stopped, nothing accepts on the port, so the second Connect must
            // end in Error.
            _peer.Stop();
            // Waits for the Disconnect caused by Close before connecting again.
            Assert.True(Until(() => session.ConnectStatus == ConnectStatus.Disconnect));
            session.Connect();
            Assert.True(Until(() => session.ConnectStatus == ConnectStatus.Error));
        }

        [Theory]
        [InlineData("le")]
        [InlineData("classic")]
        public async Task Write_ReachesThePeer_OnlyWhileConnected(string kind)
        {
            Devices("on", Device(kind, "Dev"));
            var session = Discover("Dev");
            // Write returns false before any connect.
            Assert.False(session.Write(Hello));

            var link = await Connect(session);

            Assert.True(Until(() => session.Write(Hello)));
            Assert.Equal(Hello, ReadExactly(link, Hello.Length));
            session.Close();
            // Write returns false again once the session is closed.
            Assert.False(session.Write(Hello));
        }

        [Theory]
        [InlineData("le")]
        [InlineData("classic")]
        public async Task Receive_PeerBytes_RaiseOnDataReceived(string kind)
        {
            Devices("on", Device(kind, "Dev"));
            var session = Discover("Dev");
            var received = new BlockingCollection<byte[]>();
            // Empty payloads are ignored, so only the bytes the peer sends count.
            session.OnDataReceived += (_, data) =>
            {
                if (data.Length > 0)
                {
                    received.Add(data);
                }
            };
            var link = await Connect(session);
            // LE turns notifications on while it finds the characteristics.
            Assert.True(Until(() => session.Write(Hello)));
            // A short pause after the first successful write, before the peer sends.
            Thread.Sleep(200);

            link.Write(Hello);

            Assert.True(received.TryTake(out var data, 5000));
            Assert.Equal(Hello, data);
            session.Close();
        }

        [Theory]
        [InlineData("le")]
        [InlineData("classic")]
        public async Task CloseAndPeerDrop_ReportDisconnect(string kind)
        {
            Devices("on", Device(kind, "Dev"));
            var session = Discover("Dev");
            // Counts every data event, empty or not. The final check that it is still 0 shows that
            // neither a local Close nor the peer closing raises OnDataReceived.
            var received = 0;
            session.OnDataReceived += (_, data) => Interlocked.Increment(ref received);

            await Connect(session);
            session.Close();
            Assert.True(Until(() => session.ConnectStatus == ConnectStatus.Disconnect));

            // Reconnects the same session after Close, this time to test a drop from the peer's
            // side.
            var link = await Connect(session);
            link.Close();
            Assert.True(Until(() => session.ConnectStatus == ConnectStatus.Disconnect));
            Thread.Sleep(200);
            Assert.Equal(0, received);
            session.Close();
        }

        [Theory]
        [InlineData("le")]
        [InlineData("classic")]
        public void Connect_DeviceOutOfReach_EndsInError(string kind)
        {
            Devices("on", Device(kind, "Dev"));
            var session = Discover("Dev");
            // Rewrites the file with no devices after discovery, so the session holds a device the
            // radio no longer lists, and Connect must end in Error.
            Devices("on");

            session.Connect();

            Assert.True(Until(() => session.ConnectStatus == ConnectStatus.Error));
        }
    }
}
