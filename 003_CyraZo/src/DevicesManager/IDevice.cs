/*
 * Declares the callback signatures for device events: received bytes with a validity flag, device
 * and transmission status changes, an integer, and an emptied write queue.
 */
using CyraZo.Types;

namespace CyraZo.DevicesManager
{
    public delegate void OnDataReceivedEvent(byte[] data, bool valid);

    public delegate void OnDeviceStatusChangedEvent(DeviceStatus status);

    public delegate void OnIntEventDelegate(int integer);

    public delegate void OnTransStatusChangedEvent(TransmissionStatus status);

    public delegate void OnWriteQueueEmptyEvent();
}
