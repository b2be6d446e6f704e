/*
 * Declares two callback signatures, each reporting a success flag.
 */
namespace CyraZo
{
    public delegate void OnRegisterResultEvent(bool success);

    public delegate void OnAdditionalInfoEvent(bool success, string rawData);
}
