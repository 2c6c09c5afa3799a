/*
 * A platform-neutral GATT characteristic: read, write, starting and stopping notifications, with
 * new values reported through ValueUpdated.
 */
using System;
using System.Threading.Tasks;

namespace JALTERO.Bluetooth
{
    public interface IBluetoothCharacteristic
    {
        event EventHandler<CharacteristicReadEventArgs> ValueUpdated;

        Guid Uuid { get; }

        byte[] Value { get; }

        bool CanRead { get; }

        void StartUpdates();

        void StopUpdates();

        void Write(byte[] data);

        Task<IBluetoothCharacteristic> ReadAsync();
    }
}
