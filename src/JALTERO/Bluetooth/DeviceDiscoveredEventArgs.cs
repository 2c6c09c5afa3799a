/*
 * Event data for DeviceDiscovered, carrying the device just added to the list.
 */
using System;

namespace JALTERO.Bluetooth
{
    public class DeviceDiscoveredEventArgs : EventArgs
    {
        public IBluetoothDevice Device { get; set; }
    }
}
