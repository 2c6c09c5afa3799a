/*
 * Event data for DeviceConnected and DeviceDisconnected, naming the device concerned.
 */
using System;

namespace JALTERO.Bluetooth
{
    public class DeviceConnectionEventArgs : EventArgs
    {
        public IBluetoothDevice Device { get; set; }
    }
}
