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

        private readonly Adapter adapter;
        private volatile BluetoothGatt gatt;

        public Device(Adapter adapter, BluetoothDevice nativeDevice)
        {
            this.adapter = adapter;
            NativeDevice = nativeDevice;
            ID = Guid.Parse("00000000-0000-0000-0000-" + nativeDevice.Address.Replace(":", ""));
        }

        public BluetoothDevice NativeDevice { get; }

        public Guid ID { get; }

        public string Name { get { return NativeDevice.Name; } }

        public IList<IBluetoothService> Services { get; private set; } = new List<IBluetoothService>();

        public void DiscoverServices()
        {
            gatt.DiscoverServices();
        }

        internal void Connect()
        {
            gatt = NativeDevice.ConnectGatt(Android.App.Application.Context, false, this);
        }

        internal void Disconnect()
        {
            gatt.Disconnect();
        }

        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            this.gatt = gatt;
            GattStateChange(this, new DeviceGattChangedEventArgs { ErrorMessage = status == GattStatus.Success ? "GATT_SUCCESS" : "GATT_STATUS_FAILURE" });
            if (newState == ProfileState.Connected)
            {
                adapter.OnDeviceConnected(this);
            }
            else if (newState == ProfileState.Disconnected)
            {
                gatt.Close();
                adapter.OnDeviceDisconnected(this);
            }
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            Services = gatt.Services.Select(s => (IBluetoothService)new Service(s, gatt)).ToList();
            ServicesDiscovered(this, EventArgs.Empty);
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            FindCharacteristic(characteristic)?.OnValueUpdated(true);
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            FindCharacteristic(characteristic)?.OnValueUpdated(false);
        }

        private Characteristic FindCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return Services.SelectMany(s => s.Characteristics).Cast<Characteristic>().FirstOrDefault(c => c.NativeCharacteristic == characteristic);
        }
    }
}
