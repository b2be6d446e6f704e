// Stand-in for Windows.Devices.Radios: the radio named by the devices file (see StandIn.cs).
using System.Collections.Generic;
using Windows.Foundation;
using WinRTStandIn;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Bluetooth
    }

    public enum RadioState
    {
        On,
        Off
    }

    public sealed class Radio
    {
        public RadioKind Kind { get; private set; }

        public RadioState State { get; private set; }

        /// <summary>"on" and "off" give one Bluetooth radio in that state; "none" gives no radio.</summary>
        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync() => Async.Run<IReadOnlyList<Radio>>(() =>
        {
            var radio = DevicesFile.Load().Radio;
            if (radio != "on" && radio != "off")
            {
                return new Radio[0];
            }
            return new[] { new Radio { Kind = RadioKind.Bluetooth, State = radio == "on" ? RadioState.On : RadioState.Off } };
        });
    }
}
