/*
 * Callbacks a view implements to learn of Bluetooth connection, scanning, enablement, battery,
 * device settings and characteristic value changes.
 */
namespace JALTERO.Bluetooth
{
    interface BluetoothCallbackView
    {
        //methods called when listener interface events happens; found in bluetootHLEconnection

        void OnDeviceConnected();

        void OnDeviceDisconnected();

        void OnStartScanning();

        void OnStopScanning();

        void OnCharacteristicValueUpdate(string charUuid, double value);

        void OnBatteryStatusUpdate(int batteryStatus);

        /// <summary>
        /// All four relax-legs settings arrive in one call, whereas the knee settings below arrive
        /// one value per callback.
        /// </summary>
        void OnRelaxLegsSettingsUpdate(int massage, int heat, int tensIntensity, int tensProgram);

        void OnActivateKneeSettingsHeatUpdate(int heat);
        void OnActivateKneeSettingsTensIntensityUpdate(int tensIntensity);
        void OnActivateKneeSettingsTensProgramUpdate(int tensProgram);

        /// <summary>
        /// Overload that carries a characteristic's raw bytes instead of a parsed double.
        /// </summary>
        void OnCharacteristicValueUpdate(string charUuid, byte[] raw);

        void BluetoothNotEnabled();

        void OnBluetoothEnabled();
    }
}
