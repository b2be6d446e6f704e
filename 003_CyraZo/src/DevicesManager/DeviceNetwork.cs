/*
 * Wraps a TCP connection to one fixed IP endpoint behind the device-manager interface. Connect
 * closes any earlier client and starts an asynchronous connect, and EndTcpConnect marks the link
 * Connected on success and starts a background thread that reads the socket and raises
 * OnDataReceived for each chunk. Every status change goes through one property, which raises
 * OnDeviceStatusChanged only when the value differs. Close and Dispose close the socket, which
 * ends the read thread with an exception it swallows. The timeout, buffer and flow-control members
 * do nothing here.
 */
using CyraZo.Data;
using CyraZo.DeviceIO;
using CyraZo.Extensions;
using CyraZo.Reporter;
using CyraZo.Types;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace CyraZo.DevicesManager
{
    public class DeviceNetwork : IDeviceManager
    {
        /// <summary>
        /// Replaced on each Connect and set to null by Dispose, so Write returns false after
        /// Dispose.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// IPAddress.Parse throws FormatException for anything but a literal IP address, so host
        /// names fail in the constructor.
        /// </summary>
        private IPEndPoint _ipEndPoint;

        public event OnDataReceivedEvent OnDataReceived;
        public event OnDeviceStatusChangedEvent OnDeviceStatusChanged;


        private DeviceStatus _status;
        /// <summary>
        /// Repeated assignments of the same value raise no event, so Close reports Disconnecting
        /// then Disconnect only when they are changes.
        /// </summary>
        public DeviceStatus DeviceStatus
        {
            get => _status;

            private set
            {
                if (_status == value) return;
                _status = value;
                OnDeviceStatusChanged?.Invoke(value);
            }
        }
        public bool SupportFlowControl => false;

        public DeviceNetwork(string ip, int port)
        {
            _ipEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
            ReporterLogger.Info("ctr");
        }

        ~DeviceNetwork()
        {
            ReporterLogger.Info("dectr");
        }

        public void Connect()
        {
            ReporterLogger.Info("Connect");
            try
            {
                // Closes any earlier client first. Close sets the status to Disconnect, and the
                // change handlers fire before the new attempt reports Connecting.
                Dispose();
                DeviceStatus = DeviceStatus.Connecting;
                _client = new TcpClient();
                // The client itself is passed as the async state so the callback can tell whether
                // it belongs to the current attempt.
                _client.BeginConnect(_ipEndPoint.Address, _ipEndPoint.Port, EndTcpConnect, _client);
            }
            catch (Exception e)
            {
                DeviceStatus = DeviceStatus.Disconnect;
                ReporterLogger.Error(e);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread when the connect finishes. A stale callback from a client
        /// closed by a later Connect fails in EndConnect and returns early.
        /// </summary>
        private void EndTcpConnect(IAsyncResult result)
        {
            var client = result.AsyncState as TcpClient;
            if (result.IsCompleted && client != null)
            {
                try
                {
                    client.EndConnect(result);
                }
                catch (Exception e)
                {
                    // A client that a later Connect closed leaves the newer attempt's status alone.
                    if (client == _client)
                        DeviceStatus = DeviceStatus.Disconnect;
                    ReporterLogger.Error(e);
                    return;
                }
                if (client.Connected)
                {
                    DeviceStatus = DeviceStatus.Connected;
                    // Each successful connect gets its own background reader bound to that client,
                    // so closing the client ends only that reader.
                    new Thread(() => ReadStream(client)) { IsBackground = true }.Start();
                }
                else
                {
                    DeviceStatus = DeviceStatus.Disconnect;
                }
            }
            else
            {
                DeviceStatus = DeviceStatus.Disconnect;
            }
        }

        /// <summary>
        /// Raises OnDataReceived with each chunk read, until the peer or Close ends the stream.
        /// </summary>
        private void ReadStream(TcpClient client)
        {
            // One buffer is reused for every read. Each chunk is copied to a new array of exactly
            // the bytes read before it is raised, so handlers may keep it.
            var buffer = new byte[1024];
            try
            {
                var stream = client.GetStream();
                int length;
                // Read returns 0 when the peer closes the connection, which ends the loop without
                // raising an empty chunk.
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                    OnDataReceived?.Invoke(buffer.Take(length).ToArray(), true);
            }
            catch
            {
                // ignored: Close ends the read this way
            }
        }

        public void Close()
        {
            ReporterLogger.Info("Close");
            try
            {
                _client?.Close();
                // Both states are set in sequence after the socket is closed, so listeners see
                // Disconnecting immediately followed by Disconnect.
                DeviceStatus = DeviceStatus.Disconnecting;
                DeviceStatus = DeviceStatus.Disconnect;
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e);
            }
        }
        public void Dispose()
        {
            this.Close();
            _client = null;
        }

        public void ResetAllBuffer()
        {
            // not use
        }

        /// <summary>
        /// Returns false when no client exists or it is not connected. An IOException from the
        /// stream write is not caught here and reaches the caller.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (_client?.Connected != true) return false;

            _client.GetStream().Write(data, 0, data.Length);
            return true;
        }

        public void SetReadTimeout(int ms)
        {
            // not use
        }
        public void SetWriteTimeout(int ms)
        {
            // not use
        }
        /// <summary>
        /// SupportFlowControl is false, so any flow-control request is refused.
        /// </summary>
        public bool SetupFlowControl(FlowControlType flowControlType)
        {
            // not use
            return false;
        }
    }
}
