/*
 * Wraps an Android GATT service and builds a Characteristic for each of its characteristics once,
 * at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using JALTERO.Bluetooth;

namespace JALTERO.Droid.Bluetooth
{
    public class Service : IBluetoothService
    {
        public Service(BluetoothGattService nativeService, Device device)
        {
            ID = Guid.Parse(nativeService.Uuid.ToString());
            Characteristics = nativeService.Characteristics.Select(c => (IBluetoothCharacteristic)new Characteristic(c, device)).ToList();
        }

        public Guid ID { get; }

        public IList<IBluetoothCharacteristic> Characteristics { get; }

        public Task<IBluetoothCharacteristic> GetCharacteristicAsync(Guid id)
        {
            // Completes synchronously; the task holds null when no characteristic has that UUID.
            return Task.FromResult(Characteristics.FirstOrDefault(c => c.Uuid == id));
        }
    }
}
