/*
 * Defines the contract for a device I/O handler. Callers connect or close a device, queue indexed
 * data blocks or write bytes directly, and set the transmission mode. Results come back through
 * events for received data, device and transmission status changes, send progress and an empty
 * write queue.
 */
using CyraZo.Types;
using CyraZo.DevicesManager;

namespace CyraZo.DeviceIO
{
	public delegate void OnDataReceivedEvent(byte[] data, bool valid);

	public delegate void OnDeviceStatusChangedEvent(DeviceStatus status);

	public delegate void OnWriteQueueEmptyEvent();

	public delegate void OnIntEventDelegate(int integer);

	public delegate void OnTransStatusChangedEvent(TransmissionStatus status);

	public interface IDeviceIOHandler
    {
        #region ---------- Properties ----------

        DeviceStatus Status { get; }

        TransmissionMode Mode { get; set; }

        bool ReceivingEnable { get; set; }

        DeviceType DeviceType { get; }

        string LastErrorMessage { get; }

        #endregion

        #region ---------- Public functions ----------

        void Connect();

        void Close();

        void Abort();
        
        /// <summary>
        /// Takes an index plus reset and end flags alongside the bytes. DirectlyWrite takes only
        /// the bytes.
        /// </summary>
        void Write(int index, bool reset, bool end, byte[] data);

        void DirectlyWrite(byte[] data);

        int GetSendingQueueCount();

        void ResetErrorMessage();

        /// <summary>
        /// Takes a device type and a device data string, and reports success as a bool.
        /// </summary>
        bool StartHandleDevice(DeviceType deviceType, string deviceData);

        void EndHandleDevice();

        #endregion

        #region ---------- Events ----------

        event OnDataReceivedEvent OnDataReceived;

        event OnDeviceStatusChangedEvent OnDeviceStatusChanged;

        event OnWriteQueueEmptyEvent OnWriteQueueEmpty;

        event OnIntEventDelegate OnDataSend;

        event OnIntEventDelegate OnIndexDataSending;

        event OnTransStatusChangedEvent OnTransStatusChanged;

        #endregion
	}
}
