/*
 * Defines the contract for one device link: connect, close, dispose, clear buffers, and write
 * bytes with a success result. It also sets read and write timeouts and flow control, and raises
 * events for received data and status changes.
 */
using CyraZo.DeviceIO;
using CyraZo.Types;

namespace CyraZo.DevicesManager
{
    public interface IDeviceManager
    {
        bool SupportFlowControl { get; }

        DeviceStatus DeviceStatus { get; }

        event OnDataReceivedEvent OnDataReceived;

        event OnDeviceStatusChangedEvent OnDeviceStatusChanged;

        void Connect();

        void Close();

        void Dispose();

        void ResetAllBuffer();

        bool Write(byte[] data);

        void SetReadTimeout(int ms);

        void SetWriteTimeout(int ms);

        bool SetupFlowControl(FlowControlType flowControlType);
    }
}
