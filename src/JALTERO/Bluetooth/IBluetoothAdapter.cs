/*
 * Platform-neutral Bluetooth LE adapter. Callers check availability and enablement, scan for
 * devices (optionally for one physical address), and connect or disconnect them. Discovery,
 * connection, disconnection and scan-timeout results come back through the events rather than as
 * return values.
 */
using System;
using System.Collections.Generic;

namespace JALTERO.Bluetooth
{
    public interface IBluetoothAdapter
    {
        event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;
        event EventHandler<DeviceConnectionEventArgs> DeviceConnected;
        event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
        event EventHandler ScanTimeoutElapsed;

        bool IsBluetoothLeAvailable { get; }

        bool IsBluetoothEnabled { get; }

        bool IsScanning { get; }

        /// <summary>
        /// Devices found by scanning; ConnectedDevices lists the ones currently connected.
        /// </summary>
        IList<IBluetoothDevice> DiscoveredDevices { get; }

        IList<IBluetoothDevice> ConnectedDevices { get; }

        void StartScanningForDevices();

        //starting scan devices for REL device with MAC address
        void StartScanningForDevices(string physicalAddress);

        void ContinueToScan();

        void StopScanningForDevices();

        void ConnectToDevice(IBluetoothDevice device);

        void DisconnectDevice(IBluetoothDevice device);

        string GetDevicePhysicalAddress(IBluetoothDevice device);

        bool Enable();
    }
}
