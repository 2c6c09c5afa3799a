/*
 * A platform-neutral scanned device: its ID, name and discovered services, with events for
 * discovery and connection state.
 */
using System;
using System.Collections.Generic;

namespace JALTERO.Bluetooth
{
    public interface IBluetoothDevice
    {
        event EventHandler ServicesDiscovered;
        event EventHandler<DeviceGattChangedEventArgs> GattStateChange;

        Guid ID { get; }

        string Name { get; }

        IList<IBluetoothService> Services { get; }

        void DiscoverServices();
    }
}
