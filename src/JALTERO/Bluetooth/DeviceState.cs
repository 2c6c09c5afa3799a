/*
 * Connection stage of a Bluetooth device, from disconnected through connecting to connected.
 */
namespace JALTERO.Bluetooth
{
    public enum DeviceState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2
    }
}
