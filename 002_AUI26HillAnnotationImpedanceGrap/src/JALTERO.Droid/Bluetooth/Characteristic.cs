using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.Util;
using JALTERO.Bluetooth;

namespace JALTERO.Droid.Bluetooth
{
    public class Characteristic : IBluetoothCharacteristic
    {
        // Client Characteristic Configuration descriptor: turns notifications on and off on the device.
        private static readonly UUID CLIENT_CHARACTERISTIC_CONFIG = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        public event EventHandler<CharacteristicReadEventArgs> ValueUpdated = delegate { };

        private readonly BluetoothGatt gatt;
        private volatile TaskCompletionSource<IBluetoothCharacteristic> read;

        public Characteristic(BluetoothGattCharacteristic nativeCharacteristic, Device device)
        {
            NativeCharacteristic = nativeCharacteristic;
            gatt = device.Gatt;
            Uuid = Guid.Parse(nativeCharacteristic.Uuid.ToString());
            device.CharacteristicUpdated += (current, wasRead) =>
            {
                if (current.Uuid == Uuid)
                {
                    OnValueUpdated(current, wasRead);
                }
            };
        }

        public BluetoothGattCharacteristic NativeCharacteristic { get; }

        public Guid Uuid { get; }

        public byte[] Value { get { return NativeCharacteristic.GetValue(); } }

        public bool CanRead { get { return (NativeCharacteristic.Properties & GattProperty.Read) != 0; } }

        public void StartUpdates()
        {
            SetNotification(true, BluetoothGattDescriptor.EnableNotificationValue);
        }

        public void StopUpdates()
        {
            SetNotification(false, BluetoothGattDescriptor.DisableNotificationValue);
        }

        private void SetNotification(bool enable, IList<byte> descriptorValue)
        {
            gatt.SetCharacteristicNotification(NativeCharacteristic, enable);
            BluetoothGattDescriptor descriptor = NativeCharacteristic.GetDescriptor(CLIENT_CHARACTERISTIC_CONFIG);
            if (descriptor != null)
            {
                descriptor.SetValue(descriptorValue.ToArray());
                gatt.WriteDescriptor(descriptor);
            }
        }

        public void Write(byte[] data)
        {
            NativeCharacteristic.SetValue(data);
            gatt.WriteCharacteristic(NativeCharacteristic);
        }

        /// <summary>
        /// Reads the value from the device; it also arrives through ValueUpdated.
        /// </summary>
        public Task<IBluetoothCharacteristic> ReadAsync()
        {
            var pending = new TaskCompletionSource<IBluetoothCharacteristic>(TaskCreationOptions.RunContinuationsAsynchronously);
            read = pending;
            if (!gatt.ReadCharacteristic(NativeCharacteristic))
            {
                pending.TrySetException(new InvalidOperationException("Characteristic " + Uuid + " could not be read."));
            }
            return pending.Task;
        }

        private void OnValueUpdated(Characteristic current, bool wasRead)
        {
            ValueUpdated(this, new CharacteristicReadEventArgs { Characteristic = current });
            if (wasRead)
            {
                read?.TrySetResult(current);
            }
        }
    }
}
