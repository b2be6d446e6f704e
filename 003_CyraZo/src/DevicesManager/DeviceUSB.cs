/*
 * Drives a serial COM port as a device link using the baud, parity, data and stop-bit settings
 * from Configs. Connect opens the port on a background task and starts a read loop in which
 * ReadDataAsync issues one asynchronous read of up to 64 bytes and EndReadStream raises
 * OnDataReceived, then issues the next read while the port stays open. A CancellationTokenSource,
 * replaced on each Connect and cancelled by Close, makes a read that completes after Close drop
 * its data. Unlike the network device, every status assignment raises OnDeviceStatusChanged, even
 * a repeat. A nested static notifier watches WMI for USB device removals and raises its own event.
 */
using CyraZo.Data;
using CyraZo.DeviceIO;
using CyraZo.Reporter;
using CyraZo.Types;
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace CyraZo.DevicesManager
{
    public class DeviceUSB : IDeviceManager
    {
        private SerialPort Sp { get; }
        private string ComPort { get; }


        private DeviceStatus _status;
        /// <summary>
        /// Shared by all reads. Only one read is in flight at a time because each new read is
        /// started from the previous one's callback.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[64];
        private Configs _configs;
        public bool SupportFlowControl => true;

        /// <summary>
        /// Raises the event on every assignment. The Disconnect set in the constructor reaches no
        /// handler, since none can be attached before construction ends.
        /// </summary>
        public DeviceStatus DeviceStatus
        {
            get => _status;

            private set
            {
                _status = value;
                OnDeviceStatusChanged?.Invoke(value);
            }
        }

        public event OnDataReceivedEvent OnDataReceived;
        public event OnDeviceStatusChangedEvent OnDeviceStatusChanged;

        public DeviceUSB(string comPort, Configs configs)
        {
            this.ComPort = comPort;
            this.Sp = new SerialPort();
            this.Sp.PortName = comPort;

            // Handshake starts as None. Connect switches it to RequestToSend before opening.
            this.Sp.Handshake = Handshake.None;

            _configs = configs;

            DeviceStatus = DeviceStatus.Disconnect;
            ReporterLogger.Info("ctr");
        }

        ~DeviceUSB()
        {
            ReporterLogger.Info("dectr");
        }

        /// <summary>
        /// Process-wide and independent of any port. It fires for the removal of any USB controller
        /// device, so listeners must work out for themselves whether their port is affected.
        /// </summary>
        public static class RemoveNotifier
        {
            private static ManagementEventWatcher watcher;
            public static event EventArrivedEventHandler OnUSBRemoved;

            // Start
            public static void Start()
            {
                // Stops any existing watcher first, so repeated Start calls keep a single
                // subscription.
                if (watcher != null)
                    Stop();
                try
                {
                    ManagementScope scope = new ManagementScope(@"root\CIMV2");
                    // WMI checks for deleted Win32_USBControllerDevice instances once per second,
                    // so a removal is reported up to about a second late.
                    WqlEventQuery q = new WqlEventQuery("__InstanceDeletionEvent", new TimeSpan(0, 0, 1),
                        "TargetInstance isa 'Win32_USBControllerDevice'");

                    watcher = new ManagementEventWatcher(scope, q);
                    watcher.EventArrived += _removeWatcher_EventArrived; ;

                    // start listening for events
                    watcher.Start(); // start it
                }
                catch (Exception ex)
                {
                    // A failure to set up the query or start the watcher is logged and not thrown,
                    // which leaves no removal events.
                    ReporterLogger.Error(ex);
                }
            }

            // Stop
            public static void Stop()
            {
                ReporterLogger.Info("Stop");
                watcher?.Stop();
                watcher?.Dispose();
                watcher = null;
            }

            // Pass an event up the food chain
            private static void _removeWatcher_EventArrived(object sender, EventArrivedEventArgs e)
            {
                ReporterLogger.Info("_removeWatcher_EventArrived");
                // Forwards the raw WMI sender and arguments unchanged.
                OnUSBRemoved?.Invoke(sender, e);
            }
        }

        public void Close()
        {
            ReporterLogger.Info("Close");
            try
            {
                DeviceStatus = DeviceStatus.Disconnecting;
                // Called before cancelling. ResetAllBuffer flushes and discards the buffers only
                // while the port is open, and it always leaves the handshake at RequestToSend.
                this.ResetAllBuffer();

                if (this._readCancel != null)
                {
                    // Cancelling before the port closes makes a pending EndReadStream return
                    // without raising data.
                    this._readCancel.Cancel();

                    this._readCancel.Dispose();
                    this._readCancel = null;
                }


                if (this.Sp.IsOpen)
                {
                    // One-millisecond timeouts keep the flush and discards below from blocking
                    // while the port is being shut.
                    this.Sp.WriteTimeout = 1;
                    this.Sp.ReadTimeout = 1;

                    this.Sp.Handshake = Handshake.RequestToSend;
                    try
                    {
                        this.Sp.BaseStream.Flush();
                        this.Sp.DiscardInBuffer();
                        this.Sp.DiscardOutBuffer();
                    }
                    catch (Exception e)
                    {
                        // A flush that times out, as when the device no longer asserts CTS, still
                        // closes the port below.
                        ReporterLogger.Error(e);
                    }

                    // Closes the base stream and then the port. The port object is not disposed
                    // here, so Connect can reopen it.
                    this.Sp.BaseStream.Close();
                    this.Sp.Close();
                }

                // Reached even when the port was never open, so listeners see Disconnecting then
                // Disconnect on every Close.
                DeviceStatus = DeviceStatus.Disconnect;
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e);
            }
        }

        /// <summary>
        /// Maps the shared flow-control enum onto SerialPort handshakes. Any other value returns
        /// false and leaves the current handshake in place.
        /// </summary>
        public bool SetupFlowControl(FlowControlType flowControlType)
        {
            if (!this.SupportFlowControl)
            {
                return false;
            }
            //for reset flow control
            switch (flowControlType)
            {
                case FlowControlType.None:
                    this.Sp.Handshake = Handshake.None;
                    break;
                case FlowControlType.CTSRTS:
                    this.Sp.Handshake = Handshake.RequestToSend;
                    break;
                case FlowControlType.XONXOFF:
                    this.Sp.Handshake = Handshake.XOnXOff;
                    break;
                case FlowControlType.Both:
                    this.Sp.Handshake = Handshake.RequestToSendXOnXOff;
                    break;
                default:
                    return false;
            }

            return true;
        }

        public void Dispose()
        {
            // Close runs first so the port is shut before the SerialPort object is disposed. The
            // instance cannot be reconnected after this.
            this.Close();
            this.Sp.Dispose();
        }

        public void ResetAllBuffer()
        {
            if (this.Sp.IsOpen)
            {
                // Handshake is switched to None so the flush does not wait on the device's CTS
                // line.
                this.Sp.Handshake = Handshake.None;
                this.Sp.BaseStream.Flush();
                this.Sp.DiscardInBuffer();
                this.Sp.DiscardOutBuffer();
            }
            this.Sp.Handshake = Handshake.RequestToSend;
        }

        /// <summary>
        /// Returns false for a closed port or for any exception during the write, including a write
        /// timeout.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (this.Sp?.IsOpen != true) return false;

            try
            {
                this.Sp.Write(data, 0, data.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void SetReadTimeout(int ms)
        {
            if (this.Sp == null) return;

            // Any negative value means no timeout. Zero and positive values are used as
            // milliseconds.
            if (ms < 0)
            {
                Sp.ReadTimeout = SerialPort.InfiniteTimeout;
            }
            else
            {
                Sp.ReadTimeout = ms;
            }
        }

        public void SetWriteTimeout(int ms)
        {
            if (this.Sp == null) return;
            if (ms < 0)
            {
                Sp.WriteTimeout = SerialPort.InfiniteTimeout;
            }
            else
            {
                Sp.WriteTimeout = ms;
            }
        }


        private void ReadDataAsync()
        {
            // Stops the read chain once the status leaves Connected. A Close sets the status
            // first, so the next ReadDataAsync call after it returns here.
            if (DeviceStatus != DeviceStatus.Connected)
            {
                return;
            }
            try
            {
                this.Sp.BaseStream.BeginRead(this._readBuffer, 0, this._readBuffer.Length, EndReadStream, null);
            }
            catch
            {
                // A read that cannot start, as after the device is unplugged, ends the link.
                DeviceStatus = DeviceStatus.Disconnect;
            }
        }

        /// <summary>
        /// Runs as the BeginRead callback. Exceptions from EndRead or from a handler are swallowed
        /// so that the finally block always gets to start the next read.
        /// </summary>
        private void EndReadStream(IAsyncResult result)
        {
            try
            {
                if (result.IsCompleted)
                {
                    //  end
                    var rLen = this.Sp.BaseStream.EndRead(result);

                    // The check comes after EndRead, so the read is always completed, but data
                    // that arrives after Close is discarded.
                    if (this._readCancel.IsCancellationRequested)
                    {
                        return;
                    }

                    if (rLen > 0)
                    {
                        // Copies only the rLen bytes read. For example, a 10-byte read raises a
                        // 10-byte array, not the whole 64-byte buffer.
                        this.OnDataReceived?.Invoke(this._readBuffer.Take(rLen).ToArray(), true);
                    }
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // The one-millisecond pause between reads keeps a read that completes at once with
                // no data from spinning the thread.
                Thread.Sleep(1);
                //  next
                if (this.Sp.IsOpen)
                {
                    // Re-arms the loop only while the port is open. ReadDataAsync then also
                    // requires the Connected status.
                    this.ReadDataAsync();
                }
            }
        }
        /// <summary>
        /// Replaced on every Connect and cancelled, disposed and cleared by Close. EndReadStream
        /// reads its cancellation flag.
        /// </summary>
        private CancellationTokenSource _readCancel = null;
        public void Connect()
        {
            ReporterLogger.Info("Connect");
            // Runs on a task, so Connect returns before the port opens. Errors are reported only
            // through status changes and the log.
            Task.Factory.StartNew(() =>
            {
                //連接上了
                if (Sp.IsOpen)
                {
                    return;
                }

                DeviceStatus = DeviceStatus.Connecting;
                try
                {
                    //依照Config設定連線方式
                    Parity p = System.IO.Ports.Parity.Even;
                    // Parity 0 maps to None and 1 to Odd, and any other value falls back to Even.
                    // For example, 2 gives Even.
                    if (_configs.Parity == 0)
                    {
                        p = System.IO.Ports.Parity.None;
                    }
                    else if (_configs.Parity == 1)
                    {
                        p = System.IO.Ports.Parity.Odd;
                    }


                    //  配置串列埠的其他設定

                    Sp.BaudRate = _configs.BaudRate;
                    Sp.DataBits = _configs.DataBits; // 資料位元
                    Sp.Parity = p; // 串列埠的Parity(同位檢查）
                    // A StopBits setting of 1 gives one stop bit, and any other value gives two.
                    Sp.StopBits = (_configs.StopBits == 1 ? StopBits.One : StopBits.Two); // 停止位元

                    Sp.Handshake = Handshake.RequestToSend;
                    Sp.DiscardNull = false;

                    Sp.WriteTimeout = SerialPort.InfiniteTimeout;
                    // Infinite timeouts mean the asynchronous read waits until data arrives,
                    // rather than failing while the link is idle.
                    Sp.ReadTimeout = SerialPort.InfiniteTimeout;

                    // Cancels and discards the token from any earlier session before a fresh one
                    // is made for this session's reads.
                    if (this._readCancel != null)
                    {
                        this._readCancel.Cancel();

                        this._readCancel.Dispose();
                        this._readCancel = null;
                    }
                    //開啟串列埠連線
                    this._readCancel = new CancellationTokenSource();

                    if (!Sp.IsOpen)
                    {
                        Sp.Open();
                        Sp.Handshake = Handshake.RequestToSend;

                        // Connected must be set before ReadDataAsync below, because ReadDataAsync
                        // returns without reading in any other state.
                        DeviceStatus = DeviceStatus.Connected;
                    }
                    else
                    {
                        DeviceStatus = DeviceStatus.Disconnect;
                        this.Close();
                    }

                    this.ReadDataAsync();
                }
                catch (Exception ex)
                {
                    // Open throws when the port is missing or already in use. The status is set to
                    // Disconnect here, and Close then reports Disconnecting and Disconnect again.
                    DeviceStatus = DeviceStatus.Disconnect;// 連線異常
                    this.Close();
                    ReporterLogger.Error(ex);
                }
            });
        }


    }
}
