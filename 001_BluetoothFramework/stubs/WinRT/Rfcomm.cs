// Stand-in for Windows.Devices.Bluetooth.Rfcomm: a classic device's serial port service (see
// StandIn.cs).
using System;
using System.Collections.Generic;
using Windows.Networking;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public sealed class RfcommDeviceService : IDisposable
    {
        internal RfcommDeviceService(HostName connectionHostName)
        {
            ConnectionHostName = connectionHostName;
        }

        /// <summary>The device's Bluetooth address.</summary>
        public HostName ConnectionHostName { get; }

        /// <summary>The serial port service class.</summary>
        public string ConnectionServiceName => "{00001101-0000-1000-8000-00805f9b34fb}";

        public void Dispose()
        {
        }
    }
}
