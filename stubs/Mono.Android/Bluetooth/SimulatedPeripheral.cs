// Stand-in for the radio's surroundings (behind Android.Bluetooth): the BLE peripherals in the device file named by JALTERO_BLE_DEVICES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Java.Util;
using Newtonsoft.Json.Linq;

namespace Android.Bluetooth
{
    class SimulatedPeripheral
    {
        public string Name;
        public string Address;
        public List<SimulatedService> Services = new List<SimulatedService>();
        public readonly List<BluetoothGatt> Connections = new List<BluetoothGatt>();

        // Missing file or variable: adapter on, no devices.
        public static List<SimulatedPeripheral> Load(out bool bluetoothEnabled)
        {
            bluetoothEnabled = true;
            var peripherals = new List<SimulatedPeripheral>();
            string path = Environment.GetEnvironmentVariable("JALTERO_BLE_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return peripherals;

            JObject file = JObject.Parse(File.ReadAllText(path));
            bluetoothEnabled = (bool?)file["bluetoothEnabled"] ?? true;
            foreach (JToken device in file["devices"] ?? new JArray())
            {
                peripherals.Add(new SimulatedPeripheral
                {
                    Name = (string)device["name"],
                    Address = (string)device["address"],
                    Services = (device["services"] ?? new JArray()).Select(s => new SimulatedService
                    {
                        Uuid = UUID.FromString((string)s["uuid"]),
                        Characteristics = (s["characteristics"] ?? new JArray()).Select(c => new SimulatedCharacteristic
                        {
                            Uuid = UUID.FromString((string)c["uuid"]),
                            Value = Convert.FromHexString((string)c["value"] ?? ""),
                            Properties = (c["properties"] ?? new JArray()).Aggregate((GattProperty)0,
                                (all, p) => all | Enum.Parse<GattProperty>((string)p, true))
                        }).ToList()
                    }).ToList()
                });
            }
            return peripherals;
        }
    }

    class SimulatedService
    {
        public UUID Uuid;
        public List<SimulatedCharacteristic> Characteristics;
    }

    class SimulatedCharacteristic
    {
        public UUID Uuid;
        public byte[] Value;
        public GattProperty Properties;
    }
}
