/*
 * Event data for GattStateChange; Device sets ErrorMessage to GATT_SUCCESS or GATT_STATUS_FAILURE.
 */
using System;

namespace JALTERO.Bluetooth
{
    public class DeviceGattChangedEventArgs : EventArgs
    {
        public string ErrorMessage { get; set; }
    }
}
