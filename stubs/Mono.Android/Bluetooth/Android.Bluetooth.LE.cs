// Stand-in for Mono.Android's Android.Bluetooth.LE: the LE scanner; each simulated peripheral advertises (its name) to a scan once it starts.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Android.Bluetooth.LE
{
    public class BluetoothLeScanner
    {
        readonly BluetoothAdapter adapter;
        readonly HashSet<ScanCallback> scans = new HashSet<ScanCallback>();

        internal BluetoothLeScanner(BluetoothAdapter adapter)
        {
            this.adapter = adapter;
        }

        public void StartScan(ScanCallback callback)
        {
            // When the radio is off this returns silently, where Android throws
            // IllegalStateException. Otherwise each peripheral is reported once, on a thread-pool
            // task, rather than over and over while the scan runs.
            if (!adapter.IsEnabled)
                return;
            lock (scans)
                scans.Add(callback);
            Task.Run(() =>
            {
                foreach (SimulatedPeripheral peripheral in adapter.Peripherals)
                {
                    lock (scans)
                        if (!scans.Contains(callback))
                            return;
                    callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(new BluetoothDevice(peripheral)));
                }
            });
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scans)
                scans.Remove(callback);
        }
    }

    public abstract class ScanCallback
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    public enum ScanCallbackType
    {
        AllMatches = 1
    }

    public class ScanResult
    {
        internal ScanResult(BluetoothDevice device)
        {
            Device = device;
        }

        public BluetoothDevice Device { get; }
    }
}
