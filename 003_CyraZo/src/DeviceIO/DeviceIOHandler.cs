/*
 * Moves bytes between the app and one serial or network device. Write queues payloads, and a
 * background thread drains the queue in small blocks. The blocks are paced from the baud rate and
 * send speed and held back by XON/XOFF bytes found in received data. Three ManualResetEvents
 * coordinate this: connection state from the device manager, a pending-work signal set by Write,
 * and a flow-control gate. StartHandleDevice must run before Connect or Write, since it creates
 * the device manager and hooks its events. Abort flags the thread to empty the queue, and Close
 * also stops the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CyraZo.Data;
using CyraZo.DevicesManager;
using CyraZo.Extensions;
using CyraZo.Reporter;
using CyraZo.Types;

namespace CyraZo.DeviceIO
{
    public class DeviceIOHandler : IDeviceIOHandler
    {
        /// <summary>
        /// Null until StartHandleDevice and again after EndHandleDevice; most calls go through ?.
        /// for that reason.
        /// </summary>
        private IDeviceManager _deviceManager;
        /// <summary>
        /// When set, the first block of a DNC transfer waits DNCStartDelayTime ms before it is
        /// written; the flag clears after that one wait.
        /// </summary>
        private bool _waitDncFirstStartFlag;
        /// <summary>
        /// Set once the end item of a Sending transfer is fully read, so XON/XOFF in later received
        /// data no longer move the gate. A reset Write clears it.
        /// </summary>
        private bool skipFlowControl;
        private Thread _writeThread;
        /// <summary>
        /// Set by Abort and consumed by the write thread, which empties the queue and clears it.
        /// </summary>
        private bool isAbort;
        private bool isClose;
        /// <summary>
        /// Set by StartHandleDevice so the write thread leaves its inner loop and recomputes block
        /// size and delays.
        /// </summary>
        private bool reloadConfigs;
        private Configs configs;
        /// <summary>
        /// True when items were queued since the last empty-queue notification; it gates
        /// OnWriteQueueEmpty.
        /// </summary>
        private bool startSending;

        public DeviceStatus Status { get; private set; }
        /// <summary>
        /// Read by the write thread for each item and each block, so a change takes effect
        /// mid-transfer.
        /// </summary>
        public TransmissionMode Mode { get; set; }
        public DeviceType DeviceType { get; private set; }
        /// <summary>
        /// While false, received data is dropped before the XON/XOFF check, so a gate closed by a
        /// reset Write cannot reopen. Abort clears it.
        /// </summary>
        public bool ReceivingEnable { get; set; }

        private TransmissionStatus _transStatus;

        /// <summary>
        /// Raises OnTransStatusChanged on every assignment, even an unchanged value, and mostly on
        /// the write thread. A blocked gate reports WaitDC1 every 100 ms.
        /// </summary>
        public TransmissionStatus TransStatus
        {
            get => _transStatus;
            set
            {
                _transStatus = value;
                OnTransStatusChanged?.Invoke(value);
            }
        }

        public string LastErrorMessage { get; private set; }

        public void Connect()
        {
            // isClose must be false before a new thread starts, or it would exit at once.
            isClose = isAbort = false;
            // The device is closed first, so a repeated Connect starts from a closed device.
            _deviceManager?.Close();
            _deviceManager?.Connect();
            // Non-null unless Close removed the thread; a thread is only created here after Close.
            if (_writeThread == null)
            {
                _writeThread = new Thread(WriteThreadHandler)
                {
                    IsBackground = true
                };
                _writeThread.Start();
            }
        }

        public void ResetErrorMessage()
        {
            LastErrorMessage = null;
        }

        public void Close()
        {
            // Abort sets the sending and flow-control events but not the connection event, so the
            // thread may still be parked there.
            Abort();
            isClose = true;
            LastErrorMessage = null;
            _deviceManager?.Close();
            if (_writeThread != null)
            {
                // If the thread has not stopped within one second, Thread.Abort ends it, with one
                // more second to finish.
                if (!_writeThread.Join(1000))
                {
                    _writeThread.Abort();
                    _writeThread.Join(1000);
                }

                // Cleared so the next Connect starts a new thread.
                _writeThread = null;
            }
        }

        public void Abort()
        {
            // Both events are then set, so a thread blocked on either wakes, sees isAbort and
            // drops the queue.
            isAbort = true;
            ReceivingEnable = false;
            _deviceManager?.ResetAllBuffer();
            sendingFlowControl.Set();
            _isSendingLocker.Set();
        }

        /// <summary>
        /// Queues one payload for the write thread. A reset call starts a new transfer: it checks
        /// authorization, sets timeouts and flow control, and drops stale items and device buffers.
        /// Any exception, including a failed authorization, aborts and is logged instead of
        /// reaching the caller.
        /// </summary>
        public void Write(int index, bool reset, bool end, byte[] data)
        {
            try
            {
                if (reset)
                {
                    var authorization = new AuthorizationHandler();
                    if (!authorization.CheckAuthorizationValid())
                        throw new Exception();

                    _waitDncFirstStartFlag = false;
                    // Timeout.Infinite is read as no timeout; DNC writes may block indefinitely
                    // while the machine holds the line.
                    _deviceManager.SetReadTimeout(Timeout.Infinite);
                    if (Mode == TransmissionMode.DNC)
                        _deviceManager.SetWriteTimeout(Timeout.Infinite);
                    else
                        _deviceManager.SetWriteTimeout(5000);

                    isAbort = false;
                    // When a start signal is awaited, or in DNC mode, hardware CTS/RTS is used and
                    // the gate stays closed until an XON arrives. Otherwise both flow-control
                    // kinds are set and the gate opens.
                    if (configs.WaitSignalAtFirst || Mode == TransmissionMode.DNC)
                    {
                        if (_deviceManager.SupportFlowControl)
                            _deviceManager.SetupFlowControl(FlowControlType.CTSRTS);

                        sendingFlowControl.Reset();
                        // Only DNC with the Delay start mode arms the one-time start delay.
                        if (Mode == TransmissionMode.DNC)
                            _waitDncFirstStartFlag = configs.DncStartDelayMode == DncStartDelayMode.Delay;
                    }
                    else
                    {
                        if (_deviceManager.SupportFlowControl)
                            _deviceManager.SetupFlowControl(FlowControlType.Both);

                        sendingFlowControl.Set();
                    }

                    skipFlowControl = false;

                    while (!_writeQueue.IsEmpty) _writeQueue.TryDequeue(out _);

                    // Clears the device buffers after the queue, so nothing left from the previous
                    // transfer goes out.
                    _deviceManager.ResetAllBuffer();
                }

                // Set on every write, so each batch drained raises OnWriteQueueEmpty, as DNC's
                // next batch needs.
                startSending = true;
                // The index travels with the data so OnIndexDataSending can report which item is
                // going out.
                _writeQueue.Enqueue(new SendingQueueData(index, data, end));
                // Wakes the write thread if it was parked after draining the previous batch.
                _isSendingLocker.Set();
            }
            catch (Exception ex)
            {
                Abort();
                ReporterLogger.Error(ex);
            }
        }

        /// <summary>
        /// Bypasses the queue, pacing and flow control; it is silently ignored unless the device is
        /// connected.
        /// </summary>
        public void DirectlyWrite(byte[] data)
        {
            if (_deviceManager?.DeviceStatus != DeviceStatus.Connected)
                return;

            _deviceManager.Write(data);
        }

        public int GetSendingQueueCount() => _writeQueue.Count;

        public event OnDataReceivedEvent OnDataReceived;
        public event OnDeviceStatusChangedEvent OnDeviceStatusChanged;
        public event OnWriteQueueEmptyEvent OnWriteQueueEmpty;

        public event OnIntEventDelegate OnDataSend;
        public event OnIntEventDelegate OnIndexDataSending;
        public event OnTransStatusChangedEvent OnTransStatusChanged;

        /// <summary>
        /// Replaces any current device and returns whether a manager was created. Only RS232 and
        /// Network build one. Network data must be a host and a numeric port split by exactly one
        /// colon; anything else leaves no manager and returns false. On false, DeviceType keeps its
        /// previous value.
        /// </summary>
        public bool StartHandleDevice(DeviceType deviceType, string deviceData)
        {
            if (_deviceManager != null)
                EndHandleDevice();
            // Re-reads settings, so the new manager and the write thread's next pass see current
            // values; configs reads the same static model.
            Configs.ReloadConfig();

            switch (deviceType)
            {
                case DeviceType.RS232:
                    _deviceManager = new DeviceUSB(deviceData, configs);
                    break;
                case DeviceType.Network:
                    var d = deviceData.Split(':');
                    if (d.Length == 2 && int.TryParse(d[1], out var port))
                        _deviceManager = new DeviceNetwork(d[0], port);
                    break;
                default:
                    _deviceManager = null;
                    break;
            }

            if (_deviceManager != null)
            {
                DeviceType = deviceType;
                // Removing before adding keeps exactly one subscription for each event.
                _deviceManager.OnDataReceived -= _deviceManager_OnDataReceived;
                _deviceManager.OnDeviceStatusChanged -= _deviceManager_OnDeviceStatusChanged;
                _deviceManager.OnDataReceived += _deviceManager_OnDataReceived;
                _deviceManager.OnDeviceStatusChanged += _deviceManager_OnDeviceStatusChanged;
                // Makes the write thread rebuild its per-device values on its next check.
                reloadConfigs = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Connected opens the connection event and every other state closes it. Both the write
        /// thread and the receive handler block on it while disconnected.
        /// </summary>
        private void _deviceManager_OnDeviceStatusChanged(DeviceStatus status)
        {
            Status = status;
            OnDeviceStatusChanged?.Invoke(status);
            if (status == DeviceStatus.Connected) _isConnectLocker.Set();
            else _isConnectLocker.Reset();
        }

        private void _deviceManager_OnDataReceived(byte[] data, bool valid)
        {
            try
            {
                // Blocks the device manager's callback until the device is connected.
                _isConnectLocker.WaitOne();
                if (isClose || !ReceivingEnable)
                    return;
                if (!skipFlowControl)
                {
                    // Each flow-control byte is also matched with bit 7 set: an XOFFChar of 0x13
                    // also matches 0x93.
                    var oidx = Array.IndexOf(data, configs.XOFFChar);
                    if (oidx < 0) oidx = Array.IndexOf(data, (byte)(configs.XOFFChar | 0x80));
                    var nidx = Array.IndexOf(data, configs.XONChar);
                    if (nidx < 0) nidx = Array.IndexOf(data, (byte)(configs.XONChar | 0x80));

                    // The control byte that appears later in the chunk wins. XON at 2 and XOFF at
                    // 5 closes the gate. A missing byte has index -1, so XOFF alone closes it, and
                    // with neither present nothing changes.
                    if (oidx > nidx && oidx >= 0)
                    {
                        sendingFlowControl.Reset();
                    }

                    if (nidx > oidx && nidx >= 0)
                    {
                        // An XON also restores both flow-control kinds after the CTS/RTS-only
                        // setup of a reset Write.
                        if (_deviceManager.SupportFlowControl)
                            _deviceManager.SetupFlowControl(FlowControlType.Both);
                        sendingFlowControl.Set();
                    }
                }

                // Data is passed on only in Receiving mode, always flagged valid; other modes use
                // received data only for flow control.
                if (Mode == TransmissionMode.Receiving)
                {
                    if (isClose)
                        return;
                    OnDataReceived?.Invoke(data, true);
                }
            }
            catch (Exception ex)
            {
                Abort();
                ReporterLogger.Error(ex);
            }
        }

        public void EndHandleDevice()
        {
            if (_deviceManager != null)
            {
                // Unhooked before Close, so status changes raised while closing are not relayed.
                _deviceManager.OnDataReceived -= _deviceManager_OnDataReceived;
                _deviceManager.OnDeviceStatusChanged -= _deviceManager_OnDeviceStatusChanged;
                _deviceManager.Close();
                _deviceManager.Dispose();
                _deviceManager = null;
            }
        }

        /// <summary>
        /// Starts closed, so the write thread waits for the first Connected status.
        /// </summary>
        private ManualResetEvent _isConnectLocker = new ManualResetEvent(false);
        /// <summary>
        /// Set by Write and Abort, reset when a batch drains or after an abort is handled.
        /// </summary>
        private ManualResetEvent _isSendingLocker = new ManualResetEvent(false);
        /// <summary>
        /// Starts open; Write, XON/XOFF and Abort move it.
        /// </summary>
        private ManualResetEvent sendingFlowControl = new ManualResetEvent(true);
        private readonly ConcurrentQueue<SendingQueueData> _writeQueue = new ConcurrentQueue<SendingQueueData>();

        public DeviceIOHandler()
        {
            configs = new Configs();
            // The thread starts at construction and waits on the connection event until a device
            // connects.
            _writeThread = new Thread(WriteThreadHandler)
            {
                IsBackground = true
            };
            _writeThread.Start();
        }

        /// <summary>
        /// The outer loop computes per-device values; the inner loop sends one queued item per pass
        /// until close or a config reload.
        /// </summary>
        private void WriteThreadHandler()
        {
            while (!isClose)
            {
                // Block size and extra delay are re-read on each outer pass, which happens
                // whenever reloadConfigs is set.
                var blockSize = 8;
                var extraDelay = 0;
                if (DeviceType == DeviceType.Bluetooth)
                {
                    extraDelay = 3;
                    blockSize = 24;
                }

                var dncBlockDelay = configs.DNCBlockDelay;
                var dncMode = configs.DNCMode;
                var speedRate = configs.SendSpeedRate;
                var baudRate = configs.BaudRate;
                var queueEmptyNotified = false;
                // Integer division: at 9600 baud, 9600/11 = 872 and 8/872 = 0, so this is 0 at the
                // table's rates.
                var transferTime = blockSize / (baudRate / 11);
                var buffer = new byte[blockSize];
                reloadConfigs = false;

                // The inner loop exits when reloadConfigs is set, so a new device or config gets
                // its delays recomputed.
                while (!isClose && !reloadConfigs)
                {
                    try
                    {
                        _isConnectLocker.WaitOne();
                        // Checked again after each wait, because Close or a reload may have
                        // happened while blocked.
                        if (isClose || reloadConfigs)
                            break;
                        _isSendingLocker.WaitOne();
                        if (isClose || reloadConfigs)
                            break;

                        // While the gate is closed before an item starts, WaitDC1 is reported
                        // every 100 ms.
                        while (!sendingFlowControl.WaitOne(100))
                            TransStatus = TransmissionStatus.WaitDC1;

                        // Drops everything queued, reports Abort and resets the pending-work
                        // signal, so the thread sleeps until the next Write.
                        if (isAbort)
                        {
                            while (!_writeQueue.IsEmpty) _writeQueue.TryDequeue(out _);
                            TransStatus = TransmissionStatus.Abort;
                            isAbort = false;
                            _isSendingLocker?.Reset();
                            continue;
                        }

                        if (!_writeQueue.TryDequeue(out var queueData))
                        {
                            // Notifies once per drained batch: queueEmptyNotified stops repeats,
                            // and startSending requires a Write since the last notice. DNC keeps
                            // its status instead of switching to None.
                            if (!queueEmptyNotified && startSending)
                            {
                                queueEmptyNotified = true;
                                startSending = false;
                                if (Mode != TransmissionMode.DNC)
                                    TransStatus = TransmissionStatus.None;
                                _isSendingLocker.Reset();
                                // A Write between the failed dequeue and the reset would lose its
                                // signal; its item and its own empty-queue event are kept.
                                if (!_writeQueue.IsEmpty)
                                {
                                    startSending = true;
                                    _isSendingLocker.Set();
                                }
                                OnWriteQueueEmpty?.Invoke();
                            }

                            // After the reset above, the next pass blocks on the pending-work
                            // signal instead of spinning.
                            Thread.Sleep(15);
                            continue;
                        }

                        var isEnd = queueData.IsEnd;
                        // DNC always runs at full speed, whatever speed rate is configured. The
                        // mode is read for each item, so a transfer after DNC keeps its own rate.
                        var rate = Mode == TransmissionMode.DNC ? 100 : speedRate;
                        // Milliseconds to wait after each block. At 9600 baud and rate 100:
                        // 9600*100/1100 = 872, and 8000/872 = 9 ms. Rate 50 gives 8000/436 = 18
                        // ms. With block 24 and extra 3: 24000/872 = 27, plus 3 is 30 ms. At
                        // 115200 baud it is 0.
                        var sleepTime = blockSize * 1000 / (baudRate * rate / 1100) - transferTime + extraDelay;
                        var stream = new MemoryStream(queueData.Data);
                        stream.Position = 0;
                        stream.Seek(0, SeekOrigin.Begin);
                        var readCount = 0;
                        // Raised once per item, before its first block.
                        OnIndexDataSending?.Invoke(queueData.Index);

                        do
                        {
                            // Abort or close mid-item stops reading the rest of that item.
                            if (isAbort || isClose)
                            {
                                Array.Clear(buffer, 0, readCount);
                                readCount = 0;
                                break;
                            }

                            while (!sendingFlowControl.WaitOne(100))
                            {
                                // Once the item is fully read, a closed gate no longer holds the
                                // thread; the following read returns 0 and ends the item.
                                if (stream.Length == stream.Position)
                                    break;
                                TransStatus = TransmissionStatus.WaitDC1;
                            }

                            TransStatus = TransmissionStatus.Sending;
                            queueEmptyNotified = false;
                            var readLength = buffer.Length;
                            // DNC Byte mode writes two bytes at a time instead of a full block.
                            if (Mode == TransmissionMode.DNC && dncMode == DNCMode.Byte)
                                readLength = 2;
                            readCount = stream.Read(buffer, 0, readLength);

                            if (readCount > 0)
                            {
                                if (isAbort)
                                {
                                    Array.Clear(buffer, 0, readCount);
                                    readCount = 0;
                                    break;
                                }

                                if (_waitDncFirstStartFlag)
                                {
                                    var stopwatch = new Stopwatch();
                                    stopwatch.Start();
                                    // Runs up to DNCStartDelayTime passes of 5 ms but stops once
                                    // the stopwatch reaches that many ms, so 500 gives about 500
                                    // ms. Abort or close cut it short.
                                    for (var i = 0; i < configs.DNCStartDelayTime; i++)
                                    {
                                        Thread.Sleep(5);
                                        if (isAbort || isClose || stopwatch.ElapsedMilliseconds >= configs.DNCStartDelayTime)
                                            break;
                                    }

                                    stopwatch.Stop();
                                    _waitDncFirstStartFlag = false;
                                }

                                if (!isAbort && !isClose)
                                {
                                    // A failed write aborts and keeps a localized message until
                                    // ResetErrorMessage or Close clears it.
                                    if (!_deviceManager.Write(buffer.Take(readCount).ToArray()))
                                    {
                                        Abort();
                                        LastErrorMessage = "MsgWriteDataToDeviceFailed".L();
                                    }
                                    else
                                    {
                                        OnDataSend?.Invoke(readCount);
                                        if (sleepTime > 0)
                                            Thread.Sleep(sleepTime);
                                    }
                                }
                            }
                            else if (isEnd && Mode == TransmissionMode.Sending)
                            {
                                skipFlowControl = true;
                            }

                            if (readCount <= 0)
                                break;
                        } while (_deviceManager?.DeviceStatus == DeviceStatus.Connected);

                        // In DNC Line and Byte modes each item is followed by a dncBlockDelay ms
                        // pause; Default mode has none.
                        if (Mode == TransmissionMode.DNC && dncBlockDelay > 0)
                        {
                            if (dncMode == DNCMode.Line || dncMode == DNCMode.Byte)
                                Thread.Sleep(dncBlockDelay);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Abort stops receiving and resets the device buffers. isAbort is then
                        // cleared at once, so the abort branch does not run and queued items stay
                        // in the queue.
                        Abort();
                        isAbort = false;
                        TransStatus = TransmissionStatus.Abort;
                        ReporterLogger.Error(ex);
                    }
                }
            }
        }
    }
}
