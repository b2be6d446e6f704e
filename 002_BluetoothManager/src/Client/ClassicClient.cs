/*
 * Wraps a connected classic BluetoothClient and its network stream behind IBluetoothClient, taking
 * ownership of the client. The constructor starts two background threads. ReceiveHandler reads the
 * stream and raises OnDataReceived for each chunk. CheckConnected polls the connection every 500
 * ms and raises OnDeviceDisconnect when it ends. Close sets isClosed, disposes the stream to
 * unblock the reader, and signals the wait handle to wake the poller early.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using BluetoothManager.Client.Info;
using BluetoothManager.Data;
using BluetoothManager.Types;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace BluetoothManager.Client
{
    internal class ClassicClient : IBluetoothClient
    {
        private readonly BluetoothClient _client = null;
        private readonly Thread receivedThread;
        private readonly NetworkStream stream = null;
        /// <summary>
        /// Both background threads use this as their loop condition; only Close sets it.
        /// </summary>
        private bool isClosed = false;
        
        public BluetoothDeviceInfo DeviceInfo { get; }
        public BluetoothType Type => BluetoothType.Classic;
        public string Id => DeviceInfo.DeviceAddress.ToString();
        public string Name => DeviceInfo.DeviceName;
        public event OnDataReceivedEvent OnDataReceived;
        public event OnDeviceDisconnectEvent OnDeviceDisconnect;
        public bool IsConnected => _client?.Connected ?? false;

        /// <summary>
        /// Lets Close cut the 500 ms poll wait short. CheckConnected disposes it and sets it to
        /// null on exit, which is why Close uses the null-conditional call.
        /// </summary>
        private ManualResetEvent _checkConnected = new ManualResetEvent(false);

        public ClassicClient(BluetoothDeviceInfo deviceInfo, BluetoothClient client)
        {
            this._client = client;
            this.DeviceInfo = deviceInfo;
            this.stream = this._client.GetStream();
            receivedThread = new Thread(ReceiveHandler);
            receivedThread.IsBackground = true;
            receivedThread.Start();
            new Thread(CheckConnected) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Leaves the loop when Close sets isClosed or the client reports it is disconnected.
        /// Either way, OnDeviceDisconnect fires once at the end, including after an ordinary Close.
        /// </summary>
        private void CheckConnected()
        {
            while (this.isClosed == false)
            {
                try
                {
                    if (!IsConnected)
                    {
                        break;
                    }
                }
                catch (Exception e) 
                {
                    // If the check throws, the client is closed; the signalled handle then returns
                    // immediately and the loop ends on isClosed.
                    this.Close();
                }
                this._checkConnected.WaitOne(500);
            }

            try
            {
                this._checkConnected.Set();
                this._checkConnected.Dispose();
                this._checkConnected = null;
            }
            catch (Exception e) { }
            this.OnDeviceDisconnect?.Invoke(this);
        }

        private void ReceiveHandler()
        {
            // Each read takes at most 64 bytes, so a longer message arrives as several
            // OnDataReceived calls; for example, 150 bytes can come in as 64, 64 and 22.
            var buffer = new byte[64];

            while (this.isClosed == false)
            {
                try
                {
                    var count = stream.Read(buffer, 0, buffer.Length);
                    // A zero-byte read is treated as no data yet rather than end of stream, and
                    // the loop sleeps 25 ms before reading again until Close.
                    if (count == 0)
                    {
                        Thread.Sleep(25);
                        continue;
                    }

                    // Each chunk gets a fresh array, so handlers may keep it while buffer is
                    // reused.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    
                    this.OnDataReceived?.Invoke(data);
                }
                catch (Exception e)
                {
                    // Any read error ends the thread, including the one caused by Close disposing
                    // the stream.
                    break;
                }
            }
        }

        /// <summary>
        /// The order matters. isClosed is set first so both loops stop, then the stream is disposed
        /// to break a blocking Read. The receive thread then gets up to one second to exit before
        /// it is aborted and the socket is closed.
        /// </summary>
        public void Close()
        {
            this.isClosed = true;
            try
            {
                this.stream?.Dispose();
                this._checkConnected?.Set();
            }
            catch
            {
                //ignore
            }

            if (!this.receivedThread.Join(1000))
            {
                this.receivedThread.Abort();
            }
            this._client?.Close();
        }

        /// <summary>
        /// Blocks until the data is written and flushed, and returns false once closed. Write
        /// errors surface as an AggregateException from Wait.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (this._client == null || this.isClosed)
            {
                return false;
            }

            this.stream.WriteAsync(data, 0, data.Length).Wait(Timeout.Infinite);
            this.stream.FlushAsync().Wait(Timeout.Infinite);
            return true;
        }
    }
}
