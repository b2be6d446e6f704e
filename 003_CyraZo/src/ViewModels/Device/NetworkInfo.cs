/*
 * Holds a device's network endpoint for binding; IP and Port raise a change notification, while
 * CustomName and NetworkType change silently.
 */
using CyraZo.Types;
using CyraZo.Data;

namespace CyraZo.ViewModels.Device;

public class NetworkInfo : NotifyBaseClass
{
    private string _ip;

    public string IP
    {
        get => _ip;
        set
        {
            // Setting an equal value returns early, so no notification fires.
            if (value == _ip) return;
            _ip = value;
            OnPropertyChanged("IP");
        }
    }

    private ushort _port;

    public ushort Port
    {
        get => _port;
        set
        {
            if (value == _port) return;
            _port = value;
            OnPropertyChanged("Port");
        }
    }

    public string CustomName { get; set; }

    public NetworkType NetworkType { get; set; }
}
