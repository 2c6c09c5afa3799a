/*
 * Event data naming the characteristic whose value was read or notified.
 */
using System;

namespace JALTERO.Bluetooth
{
    public class CharacteristicReadEventArgs : EventArgs
    {
        public IBluetoothCharacteristic Characteristic { get; set; }
    }
}
