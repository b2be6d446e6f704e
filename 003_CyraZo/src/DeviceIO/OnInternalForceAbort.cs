/*
 * Defines a callback type that receives an integer code and a message string.
 */
namespace CyraZo.DeviceIO
{
    public delegate void OnInternalForceAbort(int code, string message);
}
