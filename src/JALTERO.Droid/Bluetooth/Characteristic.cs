/*
 * Wraps one Android GATT characteristic of a connected Device. Reads, writes and notification
 * changes go through the device's BluetoothGatt, and their results come back through
 * Device.CharacteristicUpdated, which this object filters by its UUID. A successful update raises
 * ValueUpdated, and a read result also completes the task that ReadAsync returned. A failed status
 * faults that task instead.
 */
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

        private readonly Device device;
        private volatile TaskCompletionSource<IBluetoothCharacteristic> read;

        public Characteristic(BluetoothGattCharacteristic nativeCharacteristic, Device device)
        {
            NativeCharacteristic = nativeCharacteristic;
            this.device = device;
            Uuid = Guid.Parse(nativeCharacteristic.Uuid.ToString());
            // Matches by UUID rather than by object, so a characteristic built by an earlier
            // service discovery still hears updates for the same UUID.
            device.CharacteristicUpdated += (current, wasRead, status) =>
            {
                if (current.Uuid == Uuid)
                {
                    OnValueUpdated(current, wasRead, status);
                }
            };
        }

        public BluetoothGattCharacteristic NativeCharacteristic { get; }

        public Guid Uuid { get; }

        /// <summary>
        /// Whatever Android last stored on the native characteristic: the last read or notified
        /// value, or the value set by Write.
        /// </summary>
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

        /// <summary>
        /// Works in two steps: SetCharacteristicNotification only turns on local delivery, and
        /// writing the Client Characteristic Configuration descriptor asks the device to send.
        /// Without that descriptor, only the local step happens.
        /// </summary>
        private void SetNotification(bool enable, IList<byte> descriptorValue)
        {
            device.Gatt.SetCharacteristicNotification(NativeCharacteristic, enable);
            BluetoothGattDescriptor descriptor = NativeCharacteristic.GetDescriptor(CLIENT_CHARACTERISTIC_CONFIG);
            if (descriptor != null)
            {
                descriptor.SetValue(descriptorValue.ToArray());
                device.Gatt.WriteDescriptor(descriptor);
            }
        }

        public void Write(byte[] data)
        {
            NativeCharacteristic.SetValue(data);
            // Returns at once; Android queues the write and no completion is reported here.
            device.Gatt.WriteCharacteristic(NativeCharacteristic);
        }

        /// <summary>
        /// Reads the value from the device; it also arrives through ValueUpdated.
        /// </summary>
        public Task<IBluetoothCharacteristic> ReadAsync()
        {
            // RunContinuationsAsynchronously keeps code that awaits the read from running inside
            // the GATT callback that completes it.
            var pending = new TaskCompletionSource<IBluetoothCharacteristic>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored so that OnValueUpdated can complete it; a later ReadAsync replaces it.
            read = pending;
            // ReadCharacteristic returns false when Android won't start the read, so the task
            // faults at once instead of waiting for a callback.
            if (!device.Gatt.ReadCharacteristic(NativeCharacteristic))
            {
                pending.TrySetException(new InvalidOperationException("Characteristic " + Uuid + " could not be read."));
            }
            return pending.Task;
        }

        private void OnValueUpdated(Characteristic current, bool wasRead, GattStatus status)
        {
            // On a failed status the pending read faults and ValueUpdated is not raised.
            if (status != GattStatus.Success)
            {
                read?.TrySetException(new InvalidOperationException("Characteristic " + Uuid + " could not be read."));
                return;
            }
            ValueUpdated(this, new CharacteristicReadEventArgs { Characteristic = current });
            // A notification (wasRead false) raises only ValueUpdated; a read result also
            // completes the pending read.
            if (wasRead)
            {
                read?.TrySetResult(current);
            }
        }
    }
}
