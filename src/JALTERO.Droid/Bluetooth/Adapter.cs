/*
 * Wraps Android's Bluetooth LE scanner and GATT connections behind IBluetoothAdapter. A scan
 * clears the discovered list and may first wait on a location-permission request. It then starts
 * the Android scanner with a LeScanCallback, whose results go to OnDeviceFound. OnDeviceFound
 * filters by the optional target address, skips addresses already listed and raises
 * DeviceDiscovered. Each scan stops itself after ten seconds unless a newer scan has started, and
 * Device reports its connection changes back through OnDeviceConnected and OnDeviceDisconnected.
 * Both device lists are guarded by locks because scanner and GATT callbacks arrive off the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content.PM;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using JALTERO.Bluetooth;

namespace JALTERO.Droid.Bluetooth
{
    /// <summary>
    /// Bluetooth LE adapter for Android: scans (after asking for location permission), connects and disconnects devices.
    /// </summary>
    public class Adapter : IBluetoothAdapter
    {
        /// <summary>
        /// Ten seconds, after which the timer started in ContinueToScan stops the scan and raises
        /// ScanTimeoutElapsed.
        /// </summary>
        private const int SCAN_TIMEOUT_MS = 10000;

        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered = delegate { };
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnected = delegate { };
        public event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected = delegate { };
        public event EventHandler ScanTimeoutElapsed = delegate { };

        private readonly BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
        private readonly LeScanCallback scanCallback;
        private readonly List<IBluetoothDevice> discoveredDevices = new List<IBluetoothDevice>();
        private readonly List<IBluetoothDevice> connectedDevices = new List<IBluetoothDevice>();
        /// <summary>
        /// Volatile because scan callbacks and the timeout task read these fields from other
        /// threads.
        /// </summary>
        private volatile bool isScanning;
        private volatile string scanForAddress;
        /// <summary>
        /// Counts started scans; each timeout task remembers its number and acts only if that
        /// number is still the latest.
        /// </summary>
        private int scanNumber;

        public Adapter()
        {
            scanCallback = new LeScanCallback(this);
        }

        public bool IsBluetoothLeAvailable { get { return adapter != null; } }

        /// <summary>
        /// Throws NullReferenceException when the phone has no Bluetooth adapter, so check
        /// IsBluetoothLeAvailable first.
        /// </summary>
        public bool IsBluetoothEnabled { get { return adapter.IsEnabled; } }

        public bool IsScanning { get { return isScanning; } }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while scan callbacks
        /// keep adding devices.
        /// </summary>
        public IList<IBluetoothDevice> DiscoveredDevices { get { lock (discoveredDevices) return discoveredDevices.ToList(); } }

        public IList<IBluetoothDevice> ConnectedDevices { get { lock (connectedDevices) return connectedDevices.ToList(); } }

        public void StartScanningForDevices()
        {
            StartScanningForDevices(null);
        }

        /// <summary>
        /// A null or empty address accepts every device; otherwise only the device with that
        /// address is listed, whatever its letter case.
        /// </summary>
        public void StartScanningForDevices(string physicalAddress)
        {
            scanForAddress = physicalAddress;
            lock (discoveredDevices)
                discoveredDevices.Clear();
            // Set before the permission check so that ContinueToScan, called later when the
            // permission is answered, knows the scan is still wanted.
            isScanning = true;

            // Android needs location permission for LE scans; the answer comes to MainActivity, which calls ContinueToScan.
            var activity = Xamarin.Forms.Forms.Context as Activity;
            if (ContextCompat.CheckSelfPermission(activity, Manifest.Permission.AccessCoarseLocation) != Permission.Granted
                || ContextCompat.CheckSelfPermission(activity, Manifest.Permission.AccessFineLocation) != Permission.Granted)
            {
                ActivityCompat.RequestPermissions(activity,
                    new[] { Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation },
                    AppConstants.PERMISSION_REQUEST_CODE_LOCATION);
                return;
            }
            ContinueToScan();
        }

        public void ContinueToScan()
        {
            if (!isScanning)
                return;
            // Example: a scan starts as number 1, is stopped and restarted as number 2 within ten
            // seconds; the first timer wakes, sees 2 instead of 1 and leaves the second scan
            // running.
            int scan = Interlocked.Increment(ref scanNumber);
            adapter.BluetoothLeScanner.StartScan(scanCallback);
            Task.Run(async () =>
            {
                await Task.Delay(SCAN_TIMEOUT_MS);
                if (isScanning && scan == scanNumber)
                {
                    StopScanningForDevices();
                    ScanTimeoutElapsed(this, EventArgs.Empty);
                }
            });
        }

        public void StopScanningForDevices()
        {
            // Clearing the flag first means a pending permission answer or a sleeping timer no
            // longer acts on this scan.
            isScanning = false;
            adapter.BluetoothLeScanner.StopScan(scanCallback);
        }

        /// <summary>
        /// Works only with Device objects from this adapter; any other implementation throws
        /// InvalidCastException at the cast. Success is reported later through DeviceConnected.
        /// </summary>
        public void ConnectToDevice(IBluetoothDevice device)
        {
            ((Device)device).Connect();
        }

        public void DisconnectDevice(IBluetoothDevice device)
        {
            ((Device)device).Disconnect();
        }

        public string GetDevicePhysicalAddress(IBluetoothDevice device)
        {
            // Upper case so that addresses compare equal whatever their original case;
            // OnDeviceFound relies on this when it checks for duplicates.
            return ((Device)device).NativeDevice.Address.ToUpper();
        }

        public bool Enable()
        {
            // Returns Android's answer on whether enabling has started; the adapter may turn on
            // some time later.
            return adapter.Enable();
        }

        private void OnDeviceFound(BluetoothDevice nativeDevice)
        {
            string address = nativeDevice.Address.ToUpper();
            // Both sides are uppercased, so a target written in lower case still matches.
            if (!string.IsNullOrEmpty(scanForAddress) && !address.Equals(scanForAddress.ToUpper()))
                return;

            Device device;
            lock (discoveredDevices)
            {
                // A device seen again during the same scan is ignored, so DeviceDiscovered fires
                // at most once per address per scan.
                if (discoveredDevices.Any(d => GetDevicePhysicalAddress(d).Equals(address)))
                    return;
                device = new Device(this, nativeDevice);
                discoveredDevices.Add(device);
            }
            // Raised after the lock is released, so handlers don't run while other callbacks wait
            // on the list.
            DeviceDiscovered(this, new DeviceDiscoveredEventArgs { Device = device });
        }

        internal void OnDeviceConnected(Device device)
        {
            lock (connectedDevices)
                connectedDevices.Add(device);
            DeviceConnected(this, new DeviceConnectionEventArgs { Device = device });
        }

        internal void OnDeviceDisconnected(Device device)
        {
            lock (connectedDevices)
                connectedDevices.Remove(device);
            DeviceDisconnected(this, new DeviceConnectionEventArgs { Device = device });
        }

        /// <summary>
        /// Forwards each scan result from Android to the owning adapter.
        /// </summary>
        private class LeScanCallback : ScanCallback
        {
            private readonly Adapter owner;

            public LeScanCallback(Adapter owner)
            {
                this.owner = owner;
            }

            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
            {
                owner.OnDeviceFound(result.Device);
            }
        }
    }
}
