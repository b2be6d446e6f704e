/*
 * Drives DeviceIOHandler as a network device against a loopback TCP peer. The test checks connect
 * status order, a plain write, an aborted write, a direct write, holding on XOFF until XON, and
 * send pacing after DNC mode. Events go into concurrent queues so the test thread can read them
 * while the handler adds to them. Until polls those queues.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CyraZo.DeviceIO;
using CyraZo.Types;
using Xunit;

namespace CyraZo.Tests
{
    public class NetworkLinkTests
    {
        /// <summary>
        /// Checks the condition every 10 ms and fails once 5 s have passed.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void NetworkLink_ConnectsWritesHoldsOnXoffAndCloses()
        {
            // 2400 baud at 50 %: 73 ms after each 8-byte block, 36 ms at full speed.
            TestEnvironment.Settings(m =>
            {
                m.BaudRateIndex = 1;
                m.SendSpeedIndex = 3;
            });
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var statuses = new ConcurrentQueue<DeviceStatus>();
            var trans = new ConcurrentQueue<TransmissionStatus>();
            var io = new DeviceIOHandler();
            io.OnDeviceStatusChanged += statuses.Enqueue;
            io.OnTransStatusChanged += trans.Enqueue;
            var emptied = 0;
            io.OnWriteQueueEmpty += () => Interlocked.Increment(ref emptied);

            // The network address is given as "host:port".
            Assert.True(io.StartHandleDevice(DeviceType.Network, "127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port));
            io.Connect();
            using var peer = listener.AcceptTcpClient();
            // Only the one peer is needed, so the listener is stopped after accepting it.
            listener.Stop();
            var stream = peer.GetStream();
            stream.ReadTimeout = 5000;
            // Loops because a Read may return fewer bytes than asked. The 5 s ReadTimeout makes a
            // missing byte throw instead of hanging.
            void Arrives(string text)
            {
                var buffer = new byte[text.Length];
                for (var got = 0; got < buffer.Length;)
                    got += stream.Read(buffer, got, buffer.Length - got);
                Assert.Equal(text, Encoding.ASCII.GetString(buffer));
            }

            Until(() => statuses.LastOrDefault() == DeviceStatus.Connected);
            // The status before Connected must be Connecting, so the order is checked, not just
            // the end state.
            Assert.Equal(DeviceStatus.Connecting, statuses.Reverse().ElementAt(1));

            io.Write(0, false, false, Encoding.ASCII.GetBytes("G1\r\n"));
            Arrives("G1\r\n");
            Until(() => emptied == 1);

            // With the second argument true, this write ends in TransmissionStatus.Abort instead
            // of arriving.
            io.Write(1, true, false, Encoding.ASCII.GetBytes("G2\r\n"));
            Until(() => trans.Contains(TransmissionStatus.Abort));

            // A direct write still reaches the peer after the abort.
            io.DirectlyWrite(Encoding.ASCII.GetBytes("D\r\n"));
            Arrives("D\r\n");

            // 0x13 is SettingModel's default XoffChar. Receiving is enabled and half a second
            // passes so the handler has seen it before G3 is queued.
            io.ReceivingEnable = true;
            stream.WriteByte(0x13);
            Thread.Sleep(500);
            io.Write(2, false, false, Encoding.ASCII.GetBytes("G3\r\n"));
            Until(() => trans.Contains(TransmissionStatus.WaitDC1));
            // While held, none of G3 has reached the peer.
            Assert.Equal(0, peer.Available);
            // 0x11, the default XonChar, releases the held G3.
            stream.WriteByte(0x11);
            Arrives("G3\r\n");
            Until(() => emptied == 2);

            // After DNC, which runs at full speed, a transfer keeps its own speed rate.
            io.Mode = TransmissionMode.DNC;
            io.Write(3, false, false, Encoding.ASCII.GetBytes("G4\r\n"));
            Arrives("G4\r\n");
            Until(() => emptied == 3);
            io.Mode = TransmissionMode.Sending;
            var watch = Stopwatch.StartNew();
            // 160 bytes is 20 blocks of 8. At 73 ms each that is about 1460 ms; at full speed, 36
            // ms each, it would be about 720 ms. Over 1000 ms therefore shows the 50 % rate came
            // back after DNC.
            io.Write(4, false, false, Encoding.ASCII.GetBytes(new string('G', 160)));
            Arrives(new string('G', 160));
            Assert.True(watch.ElapsedMilliseconds > 1000, watch.ElapsedMilliseconds + " ms");

            io.Close();
            // Close reports Disconnect as the last status.
            Assert.Equal(DeviceStatus.Disconnect, statuses.Last());
        }
    }
}
