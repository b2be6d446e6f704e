/*
 * Holds a preferred device type, its device data and a DNC file path.
 */
using CyraZo.Types;

namespace CyraZo.Data
{
    public class PreferConfig
    {
        public DeviceType PreferDeviceType { get; set; }
        public string PreferDeviceData { get; set; }
        public string PreferDncFilePath { get; set; }
    }
}
