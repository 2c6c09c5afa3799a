/*
 * Stands for one Bluetooth LE device found by a scan and is itself the callback object of its GATT
 * connection. Connect opens the connection with this object as the callback, so Android's
 * connection, discovery and characteristic callbacks arrive at the overrides here. Connection
 * changes go back to the owning Adapter, which keeps its connected list. Discovered services are
 * rebuilt into Service and Characteristic wrappers, and characteristic results reach those
 * wrappers through CharacteristicUpdated. Gatt stays null until Connect runs, so DiscoverServices
 * and Disconnect need a Connect first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;
using JALTERO.Bluetooth;

namespace JALTERO.Droid.Bluetooth
{
    /// <summary>
    /// A Bluetooth LE device found by a scan; receives the callbacks of its GATT connection.
    /// </summary>
    public class Device : BluetoothGattCallback, IBluetoothDevice
    {
        public event EventHandler ServicesDiscovered = delegate { };
        public event EventHandler<DeviceGattChangedEventArgs> GattStateChange = delegate { };

        /// <summary>
        /// Internal, so only Characteristic objects subscribe, each filtering by its own UUID.
        /// </summary>
        internal event Action<Characteristic, bool, GattStatus> CharacteristicUpdated = delegate { };

        private readonly Adapter adapter;

        public Device(Adapter adapter, BluetoothDevice nativeDevice)
        {
            this.adapter = adapter;
            NativeDevice = nativeDevice;
            // Builds a Guid from the address: removing the colons leaves twelve hex digits for the
            // last group, so 00:11:22:33:44:55 gives 00000000-0000-0000-0000-001122334455.
            ID = Guid.Parse("00000000-0000-0000-0000-" + nativeDevice.Address.Replace(":", ""));
        }

        public BluetoothDevice NativeDevice { get; }

        public Guid ID { get; }

        public string Name { get { return NativeDevice.Name; } }

        public IList<IBluetoothService> Services { get; private set; } = new List<IBluetoothService>();

        internal BluetoothGatt Gatt { get; private set; }

        public void DiscoverServices()
        {
            Gatt.DiscoverServices();
        }

        internal void Connect()
        {
            // With autoConnect false, Android makes a direct connection attempt instead of waiting
            // in the background for the device.
            Gatt = NativeDevice.ConnectGatt(Android.App.Application.Context, false, this);
        }

        internal void Disconnect()
        {
            Gatt.Disconnect();
        }

        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            Gatt = gatt;
            // Reduces the status to two fixed strings, GATT_SUCCESS or GATT_STATUS_FAILURE.
            GattStateChange(this, new DeviceGattChangedEventArgs { ErrorMessage = status == GattStatus.Success ? "GATT_SUCCESS" : "GATT_STATUS_FAILURE" });
            if (newState == ProfileState.Connected)
            {
                adapter.OnDeviceConnected(this);
            }
            else if (newState == ProfileState.Disconnected)
            {
                // Close releases Android's GATT client; a later Connect opens a new one.
                gatt.Close();
                adapter.OnDeviceDisconnected(this);
            }
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            // Each discovery builds new wrappers and replaces the list; wrappers from before stay
            // subscribed to CharacteristicUpdated.
            Services = gatt.Services.Select(s => (IBluetoothService)new Service(s, this)).ToList();
            ServicesDiscovered(this, EventArgs.Empty);
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            OnCharacteristicUpdated(characteristic, true, status);
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            // Notifications carry no status, so they are passed on as successful.
            OnCharacteristicUpdated(characteristic, false, GattStatus.Success);
        }

        // Android hands over the characteristic of the latest service discovery; characteristics
        // kept from an earlier discovery hear of it by UUID.
        private void OnCharacteristicUpdated(BluetoothGattCharacteristic nativeCharacteristic, bool wasRead, GattStatus status)
        {
            // Matches by reference against the native objects of the current Services; a callback
            // for a characteristic not found there is dropped.
            Characteristic current = Services.SelectMany(s => s.Characteristics).Cast<Characteristic>()
                .FirstOrDefault(c => c.NativeCharacteristic == nativeCharacteristic);
            if (current != null)
            {
                CharacteristicUpdated(current, wasRead, status);
            }
        }
    }
}
