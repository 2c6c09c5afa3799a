// Stand-in for Mono.Android's Android.Bluetooth: the radio, remote devices and GATT client, over the simulated peripherals of the device file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Java.Util;

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        internal readonly List<SimulatedPeripheral> Peripherals;
        volatile bool enabled;

        BluetoothAdapter()
        {
            Peripherals = SimulatedPeripheral.Load(out bool bluetoothEnabled);
            enabled = bluetoothEnabled;
            BluetoothLeScanner = new BluetoothLeScanner(this);
        }

        // Each call is a fresh radio over the devices now in the device file.
        public static BluetoothAdapter DefaultAdapter
        {
            // Android gives one shared adapter, so there Enable on it is seen by every caller;
            // here an Enable on one instance leaves later instances as the device file says.
            get { return new BluetoothAdapter(); }
        }

        public bool IsEnabled
        {
            get { return enabled; }
        }

        public BluetoothLeScanner BluetoothLeScanner { get; }

        public bool Enable()
        {
            // The radio is on at once, whereas Android's Enable only starts turning it on and
            // IsEnabled becomes true later.
            enabled = true;
            return true;
        }
    }

    public class BluetoothDevice
    {
        readonly SimulatedPeripheral peripheral;

        internal BluetoothDevice(SimulatedPeripheral peripheral)
        {
            this.peripheral = peripheral;
        }

        public string Name
        {
            get { return peripheral.Name; }
        }

        public string Address
        {
            get { return peripheral.Address; }
        }

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            // autoConnect and context are ignored, and the connection always succeeds at once,
            // which a real device need not do.
            var gatt = new BluetoothGatt(peripheral, callback);
            gatt.Connect();
            return gatt;
        }
    }

    public enum GattStatus
    {
        Success = 0
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connected = 2
    }

    [Flags]
    public enum GattProperty
    {
        Read = 2,
        Write = 8,
        Notify = 16
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
    }

    public class BluetoothGatt
    {
        readonly SimulatedPeripheral peripheral;
        readonly BluetoothGattCallback callback;
        readonly HashSet<SimulatedCharacteristic> subscribed = new HashSet<SimulatedCharacteristic>();
        readonly HashSet<SimulatedCharacteristic> registered = new HashSet<SimulatedCharacteristic>();
        List<BluetoothGattService> services = new List<BluetoothGattService>();
        Task callbacks = Task.CompletedTask;
        volatile bool connected;
        volatile bool closed;

        internal BluetoothGatt(SimulatedPeripheral peripheral, BluetoothGattCallback callback)
        {
            this.peripheral = peripheral;
            this.callback = callback;
        }

        public IList<BluetoothGattService> Services
        {
            get { return services; }
        }

        // As on Android, a connection's callbacks come later, in order, on another thread; none after Close.
        void Post(Action<BluetoothGattCallback> call)
        {
            lock (this)
                callbacks = callbacks.ContinueWith(t =>
                {
                    try
                    {
                        if (!closed)
                            call(callback);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Bluetooth callback failed: " + e);
                    }
                }, TaskScheduler.Default);
        }

        internal void Connect()
        {
            lock (peripheral.Connections)
                peripheral.Connections.Add(this);
            connected = true;
            Post(c => c.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected));
        }

        public void Disconnect()
        {
            if (!connected)
                return;
            connected = false;
            lock (peripheral.Connections)
                peripheral.Connections.Remove(this);
            lock (subscribed)
                subscribed.Clear();
            Post(c => c.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
        }

        public void Close()
        {
            Disconnect();
            closed = true;
        }

        public bool DiscoverServices()
        {
            if (!connected)
                return false;
            Post(c =>
            {
                services = peripheral.Services.Select(s => new BluetoothGattService(s)).ToList();
                c.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!connected || (characteristic.Properties & GattProperty.Read) == 0)
                return false;
            SimulatedCharacteristic remote = characteristic.Peripheral;
            Post(c =>
            {
                BluetoothGattCharacteristic local = Local(remote);
                local.SetValue(remote.Value);
                c.OnCharacteristicRead(this, local, GattStatus.Success);
            });
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!connected || (characteristic.Properties & GattProperty.Write) == 0)
                return false;
            byte[] value = characteristic.GetValue();
            SimulatedCharacteristic remote = characteristic.Peripheral;
            // Unlike Android, no onCharacteristicWrite callback follows. Instead, the new value
            // goes as a notification to every connection to this peripheral, this one included,
            // that both subscribed and registered for it.
            Post(c =>
            {
                remote.Value = value;
                List<BluetoothGatt> connections;
                lock (peripheral.Connections)
                    connections = peripheral.Connections.ToList();
                foreach (BluetoothGatt gatt in connections)
                    gatt.Notify(remote);
            });
            return true;
        }

        // Local routing of notifications, kept per characteristic of the device (as Android keeps it per handle).
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            lock (registered)
            {
                if (enable)
                    registered.Add(characteristic.Peripheral);
                else
                    registered.Remove(characteristic.Peripheral);
            }
            return true;
        }

        // Every descriptor here is a characteristic's Client Characteristic Configuration (0x2902).
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            if (!connected)
                return false;
            byte[] value = descriptor.GetValue();
            SimulatedCharacteristic characteristic = descriptor.Characteristic.Peripheral;
            // No onDescriptorWrite callback follows as on Android, and turning notifications on
            // also sends the current value straight away, which a real peripheral need not do.
            Post(c =>
            {
                bool enable = value.Length > 0 && value[0] != 0;
                lock (subscribed)
                {
                    if (enable)
                        subscribed.Add(characteristic);
                    else
                        subscribed.Remove(characteristic);
                }
                if (enable)
                    Notify(characteristic);
            });
            return true;
        }

        void Notify(SimulatedCharacteristic characteristic)
        {
            Post(c =>
            {
                bool on;
                lock (subscribed)
                    lock (registered)
                        on = subscribed.Contains(characteristic) && registered.Contains(characteristic);
                if (on)
                {
                    BluetoothGattCharacteristic local = Local(characteristic);
                    local.SetValue(characteristic.Value);
                    c.OnCharacteristicChanged(this, local);
                }
            });
        }

        // The app's object for a device characteristic: the one from the latest service discovery.
        BluetoothGattCharacteristic Local(SimulatedCharacteristic characteristic)
        {
            return services.SelectMany(s => s.Characteristics).First(ch => ch.Peripheral == characteristic);
        }
    }

    public class BluetoothGattService
    {
        internal BluetoothGattService(SimulatedService service)
        {
            Uuid = service.Uuid;
            Characteristics = service.Characteristics.Select(c => new BluetoothGattCharacteristic(c)).ToList();
        }

        public UUID Uuid { get; }

        public IList<BluetoothGattCharacteristic> Characteristics { get; }
    }

    public class BluetoothGattCharacteristic
    {
        internal readonly SimulatedCharacteristic Peripheral;
        readonly List<BluetoothGattDescriptor> descriptors = new List<BluetoothGattDescriptor>();
        byte[] value;

        internal BluetoothGattCharacteristic(SimulatedCharacteristic characteristic)
        {
            Peripheral = characteristic;
            if ((characteristic.Properties & GattProperty.Notify) != 0)
                descriptors.Add(new BluetoothGattDescriptor(this, UUID.FromString("00002902-0000-1000-8000-00805f9b34fb")));
        }

        public UUID Uuid
        {
            get { return Peripheral.Uuid; }
        }

        public GattProperty Properties
        {
            get { return Peripheral.Properties; }
        }

        public byte[] GetValue()
        {
            return value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = value == null ? null : (byte[])value.Clone();
            return true;
        }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid)
        {
            return descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
        }
    }

    public class BluetoothGattDescriptor
    {
        byte[] value;

        internal BluetoothGattDescriptor(BluetoothGattCharacteristic characteristic, UUID uuid)
        {
            Characteristic = characteristic;
            Uuid = uuid;
        }

        public static IList<byte> EnableNotificationValue { get; } = new byte[] { 0x01, 0x00 };
        public static IList<byte> DisableNotificationValue { get; } = new byte[] { 0x00, 0x00 };

        public BluetoothGattCharacteristic Characteristic { get; }

        public UUID Uuid { get; }

        public byte[] GetValue()
        {
            return value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = (byte[])value.Clone();
            return true;
        }
    }
}
