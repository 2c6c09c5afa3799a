/*
 * A platform-neutral GATT service: its UUID and characteristics, with lookup by UUID.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALTERO.Bluetooth
{
    public interface IBluetoothService
    {
        Guid ID { get; }

        IList<IBluetoothCharacteristic> Characteristics { get; }

        Task<IBluetoothCharacteristic> GetCharacteristicAsync(Guid id);
    }
}
