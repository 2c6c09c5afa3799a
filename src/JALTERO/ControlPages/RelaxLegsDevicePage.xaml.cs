/*
 * Lets the user control a leg-relax device over Bluetooth and shows monthly charts of how long it
 * has been used. The heat buttons, TENS buttons and pickers change four local settings: massage
 * program, heat level, TENS intensity and TENS program. WriteSettingsChange and
 * CodeAndSendSettings then pack all four into a five-byte packet and write it to the device. The
 * device reports its settings back through OnRelaxLegsSettingsUpdate, which checks them against
 * settingsSendt to confirm the write, take the device's values, or send again. Those reports also
 * drive the usage timers, which SaveDeviceControlSession turns into a DeviceUsageDbItem on
 * disconnect or when the page disappears. The database callbacks reload this device's usage items
 * and rebuild the bar charts, and SetPanelData must supply panelData before any connect, rescan or
 * database query.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

using JALTERO.UiControls;
using JALTERO.Bluetooth;
using JALTERO.Business;
using JALTERO.Model;
using JALTERO.Resx;
using System.IO;
using JALTERO.DataAccess;
using JALTERO.Authentication;

namespace JALTERO.ControlPages
{
    public partial class RelaxLegsDevicePage : ContentPage, BluetoothCallbackView, DeviceUseQueryCaller
    {
        /// <summary>
        /// TENS intensity is kept within MIN_TENS_INTENSITY..MAX_TENS_INTENSITY by the four TENS
        /// buttons; each value is written to the device as one byte, so 0..99 fits.
        /// </summary>
        private static int MIN_TENS_INTENSITY = 0;
        private static int MAX_TENS_INTENSITY = 99;
        private static int NUMBER_OF_TENS_PROGRAMS = 50;
        private static int MAX_HEAT_LEVEL_CALF = 1;
        private static int MAX_HEAT_LEVEL_FOOT = 1;

        /// <summary>
        /// Descriptors for the three statistics of each monthly chart, matched by index to the
        /// array built in GenerateBarChartsFromData: total usage time, count of non-negative
        /// entries, and total session time.
        /// </summary>
        private static string[] DESCRIPTION_STRINGS = {
            AppResources.DashboardPanelRelaxLegsDataSubtextLeft,
            AppResources.DashboardPanelRelaxLegsDataSubtextCenter,
            AppResources.DashboardPanelRelaxLegsDataSubtextRight
        };

        /// <summary>
        /// When false, the page registers no database listener, saves no sessions and does not
        /// reload usage data in OnAppearing.
        /// </summary>
        private volatile bool UseDbStorage = AppConstants.ENABLE_DEVICE_USE_DB_STORAGE;

        private volatile IBarChartControl barChart;
        private volatile PanelSyncItem panelData;

        private volatile BluetoothDeviceManager bluetoothManager = null;

        /// <summary>
        /// The page's view of the device settings; heatData, not the calf or foot fields, is the
        /// heat value that goes into packets and HeatFootLevelLabel.
        /// </summary>
        private volatile int tensIntensity = 0;
        private volatile int tensProgram = 0;
        private volatile int heatLevelCalf = 0;
        private volatile int heatLevelFoot = 0;
        private volatile int heatLevelFootPads = 0;
        private volatile int heatData = 0;
        private volatile int massageProgram = 0;

        /// <summary>
        /// DateTime.MinValue means the session or usage timer has not started;
        /// SaveDeviceControlSession checks for it and resets to it.
        /// </summary>
        private DateTime startControl;
        private DateTime startHeat;
        private DateTime startTens;
        private DateTime startMassage;

        /// <summary>
        /// Usage seconds accumulated in the current session, added to the saved item and then reset
        /// to zero.
        /// </summary>
        private double heatTimeSec = 0;
        private double tensTimeSec = 0;
        private double massageTimeSec = 0;
        /// <summary>
        /// Set in the constructor when database storage is on, copied into the next saved item,
        /// then cleared, so only the first session saved by this page instance carries true.
        /// </summary>
        private bool seperateSession = false;

        /// <summary>
        /// waitForSendingData and dataSentToDevice are used by the Old write and update methods;
        /// waitForUpdatedData makes the heat buttons and pickers ignore input while a resend waits
        /// for the device to agree.
        /// </summary>
        private volatile bool waitForSendingData = false;
        private volatile bool waitForUpdatedData = false;
        private volatile bool dataSentToDevice = false;
        /// <summary>
        /// False from the moment CodeAndSendSettings writes a packet until a device report matches
        /// settingsSendt exactly.
        /// </summary>
        private volatile bool dataSendConfirmed = true;
        /// <summary>
        /// Setting whose packet type is used when a pending or rejected change is sent again.
        /// </summary>
        private volatile SettingChange lastSettingChanged;
        /// <summary>
        /// Index layout shared by settingsSendt and settingsReceived: 0 massage, 1 heat, 2 TENS
        /// intensity, 3 TENS program.
        /// </summary>
        private volatile int[] settings = new int[4];
        private volatile int[] settingsSendt = new int[4];
        private volatile int[] settingsReceived = new int[4];
        private bool SettingIsSynced = false;

        private bool massageChange = false;
        private bool heatChange = false;
        private bool tensIntensityChange = false;
        private bool tensProgramChange = false;

        /// <summary>
        /// Values of the last packet and the last device report as kept by WriteSettingsChangeOld
        /// and OnRelaxLegsSettingsUpdateOld.
        /// </summary>
        private volatile int sentToDeviceMassage = 0;
        private volatile int sentToDeviceHeat = 0;
        private volatile int sentToDeviceTensIntensity = 0;
        private volatile int sentToDeviceTensProgram = 0;

        private volatile int receivedFromDeviceMassage = 0;
        private volatile int receivedFromDeviceHeat = 0;
        private volatile int receivedFromDeviceTensIntensity = 0;
        private volatile int receivedFromDeviceTensProgram = 0;

        /// <summary>
        /// Gate for outgoing packets: true from the start of CodeAndSendSettings until 250 ms after
        /// its write, and cleared on connect and disconnect so a new connection can write at once.
        /// </summary>
        private volatile bool writingData = false;

        /// <summary>
        /// Selects the packet type byte written first in each settings packet.
        /// </summary>
        public enum SettingChange { Heat, Massage, TensProgram, TensIntensity };

        public RelaxLegsDevicePage(IBluetoothAdapter adapter)
        {
            InitializeComponent();

            // create manager for controlling bluetooth
            this.bluetoothManager = new BluetoothDeviceManager(App.Adapter, this);


            // dependancy injection get control class object
            barChart = DependencyService.Get<IBarChartControl>();

            // With storage enabled the page listens for usage database changes, and its first
            // saved session is marked separate.
            if (UseDbStorage)
            {
                App.DeviceUseManager.AddListener(this);
                seperateSession = true; 
            }

            // Toolbar "?" button that opens the relax-legs info dialog on the main thread.
            ToolbarItem infoButton = new ToolbarItem("?", null, () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    InfoDialog.DisplayInfoDialog(this, PageTypeEnum.RelaxLegsControl);
                });
            });
            ToolbarItems.Add(infoButton);
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Refreshes the charts each time the page appears; the async call is not awaited, so
            // OnAppearing continues once the query reaches its first await.
            if (this.UseDbStorage)
            {
                App.DeviceUseManager.AddListener(this);
                this.DatabaseDeviceUseChangedAsync();
            }

            // The manager is null only after OnDisappearing has cleared it, so the first
            // appearance does not connect here; SetPanelData does that.
            if (bluetoothManager == null)
            {
                // create manager for controlling bluetooth
                bluetoothManager = new BluetoothDeviceManager(App.Adapter, this);

                ConnectToPanelDevice();
            }
        }

        protected override void OnDisappearing()
        {
            // Listener removal runs whether or not database storage is enabled.
            App.DeviceUseManager.RemoveListener(this);

            // The session is saved on a background task so OnDisappearing does not wait for the
            // database work.
            new Task(() =>
            {
                if (UseDbStorage)
                {
                    SaveDeviceControlSession();
                }
            }).Start();

            // The field is cleared before the disconnect so that OnDeviceDisconnected stops
            // rescanning, writes see no manager, and the next OnAppearing builds a new manager and
            // reconnects; the local copy keeps the old manager for the background disconnect.
            BluetoothDeviceManager manager = bluetoothManager;
            bluetoothManager = null;
            new Task(() =>
            {
                // stop trying to connect if we are connecting currently
                if (manager != null)
                {
                    manager.DisconnectFromDevice();
                }
            }).Start();

            base.OnDisappearing();
        }

        private void SaveDeviceControlSession()
        {
            if (this.UseDbStorage)
            {
                // Session length runs from the first connect to now, for example connected at
                // 10:00:00 and saved at 10:05:30 gives 330 seconds.
                DateTime endControl = DateTime.Now;
                TimeSpan actualTime = endControl.Subtract(startControl);
                // With no connect recorded the duration is forced to zero, so the item is not
                // saved; a second call right after a save also lands here because the first call
                // reset startControl.
                if(startControl == DateTime.MinValue)
                {
                    actualTime = endControl.Subtract(endControl);
                }
                double totalTime = actualTime.TotalSeconds;
                DeviceUsageDbItem item = new DeviceUsageDbItem();
                item.DevicePhysicalAddress = panelData.DevicePhysicalAddress;
                item.DeviceTag = panelData.DeviceTag;
                item.DeviceType = panelData.DeviceTypeCode;
                item.SessionStart = startControl;
                item.SessionDurationSec = (int)totalTime;
                // A feature still running at save time adds its open interval, for example TENS on
                // since 10:03:00 and saved at 10:05:30 adds 150 seconds.
                if(this.tensIntensity > 0 && this.startTens != DateTime.MinValue)
                {
                    this.tensTimeSec += DateTime.Now.Subtract(this.startTens).TotalSeconds;
                }
                item.TensUsageSec = this.tensTimeSec;
                if(this.heatData > 0 && this.startHeat != DateTime.MinValue)
                {
                    this.heatTimeSec += DateTime.Now.Subtract(this.startHeat).TotalSeconds;
                }
                item.HeatUsageSec = this.heatTimeSec;
                if(this.massageProgram > 0 && this.startMassage != DateTime.MinValue)
                {
                    this.massageTimeSec += DateTime.Now.Subtract(this.startMassage).TotalSeconds;
                }
                item.MassageUsageSec = this.massageTimeSec;
                // Sessions without a signed-in user are stored under the unauthenticated token.
                string userToken = App.USER_NOT_AUTHENTICATED;
                if (App.DeviceUseManager.client.CurrentUser != null)
                {
                    userToken = App.DeviceUseManager.client.CurrentUser.UserId;
                }
                item.UserToken = userToken;
                item.SeperateSession = seperateSession;
                this.seperateSession = false;
                // Zero-length sessions are skipped, but the counters below are still reset;
                // SaveItemAsync is not awaited.
                if (totalTime != 0)
                {
                    App.DeviceUseManager.SaveItemAsync(item, false);
                }
                // Resetting the start times makes the next OnDeviceConnected begin a fresh session
                // and keeps time from being counted twice.
                startControl = DateTime.MinValue;
                this.heatTimeSec = 0;
                this.tensTimeSec = 0;
                this.massageTimeSec = 0;
                this.startHeat = DateTime.MinValue;
                this.startTens = DateTime.MinValue;
                this.startMassage = DateTime.MinValue;
            }
        }

        
        /****************************************/
        /** load sync data from background task */
        /****************************************/
        public void SetPanelData(PanelSyncItem panelData)
        {
            // The sync item supplies the address, tag and type code used for connecting, saving
            // and loading usage; ConnectToPanelDevice dereferences it.
            this.panelData = panelData;

            ConnectToPanelDevice();
        }

        private void ConnectToPanelDevice()
        {
            // No connect is attempted while the page has no manager or the item has no address;
            // the device type is set before the connect call.
            if (this.bluetoothManager != null && panelData.DevicePhysicalAddress != null)
            {
                this.bluetoothManager.SetDeviceType((DeviceType)panelData.DeviceTypeCode);
                this.bluetoothManager.ConnectToKnownDevice(panelData.DevicePhysicalAddress);
            }
        }


        /****************************/
        /** UI callbacks */
        /****************************/

        private void OnHeatFootMinus1Clicked(object sender, EventArgs args)
        {
            // Steps heat one level down: LOW becomes OFF, LOW+1 becomes LOW, and LOW+2 becomes
            // LOW+1; any other value, OFF included, leaves everything unchanged, and input is
            // ignored while a resend waits for the device.
            if(!this.waitForUpdatedData)
            {
                switch (this.heatData)
                {
                    case AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW:
                        this.heatLevelCalf = AppConstants.RELAX_LEGS_HEAT_LEVEL_OFF;
                        this.heatLevelFoot = AppConstants.RELAX_LEGS_HEAT_LEVEL_OFF;
                        this.heatData = AppConstants.RELAX_LEGS_HEAT_LEVEL_OFF;
                        this.HeatFootLevelLabel.Text = "" + AppConstants.RELAX_LEGS_HEAT_LEVEL_OFF;
                        this.heatChange = true;
                        this.WriteSettingsChange(SettingChange.Heat);
                        break;
                    case AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1:
                        this.heatLevelCalf = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatLevelFoot = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatData = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.HeatFootLevelLabel.Text = "" + AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatChange = true;
                        this.WriteSettingsChange(SettingChange.Heat);
                        break;
                    case AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 2:
                        this.heatLevelCalf = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatLevelFoot = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatData = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1;
                        this.HeatFootLevelLabel.Text = "" + (AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1);
                        this.heatChange = true;
                        this.WriteSettingsChange(SettingChange.Heat);
                        break;
                    default:
                        break;
                }
            }
        }

        private void OnHeatFootPlus1Clicked(object sender, EventArgs args)
        {
            if (!this.waitForUpdatedData)
            {
                // Steps heat one level up from OFF, LOW or LOW+1; LOW+2 has no case, so pressing
                // at the top level does nothing.
                switch (this.heatData)
                {
                    case AppConstants.RELAX_LEGS_HEAT_LEVEL_OFF:
                        heatLevelFoot = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatData = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.HeatFootLevelLabel.Text = "" + AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatChange = true;
                        this.WriteSettingsChange(SettingChange.Heat);
                        break;
                    case AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW:
                        this.heatLevelCalf = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatLevelFoot = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatData = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1;
                        this.HeatFootLevelLabel.Text = "" + (AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1);
                        this.heatChange = true;
                        this.WriteSettingsChange(SettingChange.Heat);
                        break;
                    case AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1:
                        this.heatLevelCalf = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatLevelFoot = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW;
                        this.heatData = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 2;
                        this.HeatFootLevelLabel.Text = "" + (AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 2);
                        this.heatChange = true;
                        this.WriteSettingsChange(SettingChange.Heat);
                        break;
                    default:
                        break;
                }
            }
        }

        private void OnMassageProgramPickerSelectedIndexChange(object sender, EventArgs args)
        {
            if (!this.waitForUpdatedData)
            {
                // The picker index is used directly as the massage program number, so index 0 is
                // sent as program 0.
                this.massageProgram = MassageProgramPicker.SelectedIndex;
                // Choosing program 1 also sets heat to LOW+1 and marks it as already sent and
                // received, so the packet from the massage change carries the new heat level too.
                if(this.massageProgram == 1 && this.heatData != AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1)
                {
                    this.settingsSendt[1] = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1;
                    this.settingsReceived[1] = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1;
                    this.HeatFootLevelLabel.Text = "" + (AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1);
                    this.heatData = AppConstants.RELAX_LEGS_HEAT_LEVEL_LOW + 1;
                }
                this.massageChange = true;
                this.WriteSettingsChange(SettingChange.Massage);
            }
        }

        private void OnTensProgramPickerSelectedIndexChange(object sender, EventArgs args)
        {
            if (!this.waitForUpdatedData)
            {
                // The picker is zero-based and the program number one-based, so index 0 sends
                // program 1; UpdateUi applies the reverse mapping.
                this.tensProgram = TensProgramPicker.SelectedIndex + 1;
                this.tensProgramChange = true;
                this.WriteSettingsChange(SettingChange.TensProgram);
            }
        }

        /********************************/
        /** bluetooth device callbacks **/
        /********************************/

        // called when panel device is connected
        public void OnDeviceConnected()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Only the first connect of a session sets the start; SaveDeviceControlSession
                // resets it, so a reconnect after a disconnect starts a new session.
                if(this.startControl == DateTime.MinValue)
                {
                    this.startControl = DateTime.Now;
                }
                this.ConnectingToBluetoothActivityIndicator.IsRunning = false;
                this.ConnectingToBluetoothActivityIndicator.IsVisible = false;
                this.BluetoothIconImage.IsVisible = true;
                this.writingData = false;
            });
        }

        // called when panel device is diconnected
        public void OnDeviceDisconnected()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                BluetoothIconImage.IsVisible = false;
                ConnectingToBluetoothActivityIndicator.IsVisible = true;
                ConnectingToBluetoothActivityIndicator.IsRunning = true;
                // Clearing the settings to zero makes the next device report take the all-zero
                // branch of OnRelaxLegsSettingsUpdate and adopt the device's values; zeroed
                // settingsSendt also lets an all-zero report count as confirmed.
                this.massageProgram = 0;
                this.heatData = 0;
                this.tensIntensity = 0;
                this.tensProgram = 0;
                this.settingsSendt[0] = 0;
                this.settingsSendt[1] = 0;
                this.settingsSendt[2] = 0;
                this.settingsSendt[3] = 0;
                this.settingsReceived[0] = 0;
                this.settingsReceived[1] = 0;
                this.settingsReceived[2] = 0;
                this.settingsReceived[3] = 0;
                // Same timer helper that OnRelaxLegsSettingsUpdate calls with each setting's
                // on-state, here called with false for all three features.
                Utilities.Utility.COUNT_USAGE_TIME(false, ref this.startMassage, ref this.massageTimeSec);
                Utilities.Utility.COUNT_USAGE_TIME(false, ref this.startHeat, ref this.heatTimeSec);
                Utilities.Utility.COUNT_USAGE_TIME(false, ref this.startTens, ref this.tensTimeSec);
                this.UpdateUi();
                this.writingData = false;
            });
            // Runs on the callback thread, not inside the queued UI block above, so the two can
            // run in either order.
            this.SaveDeviceControlSession();
            // Rescans for the same address unless OnDisappearing has already cleared the manager.
            if (bluetoothManager != null)
            {
                bluetoothManager.StartScanningForDevice(panelData.DevicePhysicalAddress);
            }
        }

        // called when device scanning starts
        public void OnStartScanning()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                BluetoothIconImage.IsVisible = false;
                ConnectingToBluetoothActivityIndicator.IsVisible = true;
                ConnectingToBluetoothActivityIndicator.IsRunning = true;
            });
        }

        // called when device scanning stops
        public void OnStopScanning()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ConnectingToBluetoothActivityIndicator.IsRunning = false;
                ConnectingToBluetoothActivityIndicator.IsVisible = false;
            });
        }

        /// <summary>
        /// The page takes no action on this callback or on the three knee-setting callbacks below.
        /// </summary>
        public void OnCharacteristicValueUpdate(String charUuid, double value)
        {

        }

        public void OnActivateKneeSettingsHeatUpdate(int heatSetting)
        {
            
        }

        public void OnActivateKneeSettingsTensIntensityUpdate(int tensIntensitySetting)
        {
            
        }

        public void OnActivateKneeSettingsTensProgramUpdate(int tensProgramSetting)
        {

        }


        /// <summary>
        /// Records the reported values; a differing setting is copied into the fields and the UI
        /// only when dataSentToDevice shows no write is pending.
        /// </summary>
        public void OnRelaxLegsSettingsUpdateOld(int massage, int heat, int tensIntensitySetting, int tensProgramSetting)
        {
            this.receivedFromDeviceMassage = massage;
            this.receivedFromDeviceHeat = heat;
            this.receivedFromDeviceTensIntensity = tensIntensitySetting;
            this.receivedFromDeviceTensProgram = tensProgramSetting;
            if (massage != this.massageProgram || heat != this.heatData || 
                  tensIntensitySetting != this.tensIntensity || tensProgramSetting != this.tensProgram)
            {
                if(!this.dataSentToDevice)
                {
                    if (this.massageProgram != massage)
                    {
                        this.massageProgram = massage;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.MassageProgramPicker.SelectedIndex = this.massageProgram;
                        });
                    }
                    if (this.heatData != heat)
                    {
                        this.heatData = heat;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.HeatFootLevelLabel.Text = "" + this.heatData;
                        });
                    }
                    if(this.tensIntensity != tensIntensitySetting)
                    {
                        this.tensIntensity = tensIntensitySetting;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.TensIntensityValueLabel.Text = "" + this.tensIntensity;

                        });
                    }
                    if(this.tensProgram != tensProgramSetting)
                    {
                        this.tensProgram = tensProgramSetting;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.TensProgramPicker.SelectedIndex = this.tensProgram;
                        });
                    }
                }
            }
        }

        public void OnBatteryStatusUpdate(int batteryStatus)
        {
            
        }

        public void BluetoothNotEnabled()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // On iOS the alert only asks the user to turn Bluetooth on in settings; on Android
                // pressing OK makes t.Result true and asks the manager to enable Bluetooth.
                if (Device.OS == TargetPlatform.iOS)
                {
                    // bluetooth not enabled
                    string messageText = "Go to settings and enable Bluetooth to connect to devices.";
                    DisplayAlert("Enable Bluetooth", messageText, "OK");
                }
                else if (Device.OS == TargetPlatform.Android)
                {
                    // bluetooth not enabled
                    string messageText = "Press OK to enable Bluetooth and connect to device";
                    DisplayAlert("Bluetooth not enabled", messageText, "OK", "Cancel").ContinueWith(t =>
                    {
                        if (t.Result == true)
                        {
                            bluetoothManager.EnableBluetooth(true);
                        }
                    });
                }
            });
        }

        public void OnBluetoothEnabled()
        {

        }

        /*********************************/
        // helper methods for writing value
        private void WriteCharacteristicValue(string characteristicUuidString, byte[] toWrite)
        {
            // Writes only while connected; nothing is queued for later.
            if (this.bluetoothManager.IsConnected)
            {
                this.bluetoothManager.WriteCharacteristicChange(characteristicUuidString, toWrite);
            }
        }

        protected void OnTensMinus10Clicked(object sender, EventArgs args)
        {
            // Runs only above the minimum and clamps the result, for example 4 - 10 = -6 becomes
            // 0; unlike the heat buttons and pickers, the TENS buttons do not check
            // waitForUpdatedData.
            if (this.tensIntensity > RelaxLegsDevicePage.MIN_TENS_INTENSITY)
            {
                this.tensIntensity -= 10;
                if(this.tensIntensity < RelaxLegsDevicePage.MIN_TENS_INTENSITY)
                {
                    this.tensIntensity = RelaxLegsDevicePage.MIN_TENS_INTENSITY;
                }
                this.TensIntensityValueLabel.Text = "" + this.tensIntensity;
                this.tensIntensityChange = true;

                this.WriteSettingsChange(SettingChange.TensIntensity);
            }
        }

        protected void OnTensMinus1Clicked(object sender, EventArgs args)
        {
            if (this.tensIntensity > RelaxLegsDevicePage.MIN_TENS_INTENSITY)
            {
                this.tensIntensity -= 1;
                if (this.tensIntensity < RelaxLegsDevicePage.MIN_TENS_INTENSITY)
                {
                    this.tensIntensity = RelaxLegsDevicePage.MIN_TENS_INTENSITY;
                }
                this.TensIntensityValueLabel.Text = "" + this.tensIntensity;
                this.tensIntensityChange = true;

                this.WriteSettingsChange(SettingChange.TensIntensity);
                // The TENS switch is turned off only when intensity and program are both zero,
                // which happens when the program is 0 as after a disconnect or a device report of
                // 0.
                if (this.tensIntensity == 0 && this.tensProgram == 0)
                {
                    this.TensOnOffSwitch.IsToggled = false;
                }
            }
        }

        protected void OnTensPlus1Clicked(object sender, EventArgs args)
        {
            if(this.tensIntensity < RelaxLegsDevicePage.MAX_TENS_INTENSITY)
            {
                this.tensIntensity += 1;
                if(this.tensIntensity > RelaxLegsDevicePage.MAX_TENS_INTENSITY)
                {
                    this.tensIntensity = RelaxLegsDevicePage.MAX_TENS_INTENSITY;
                }
                this.TensIntensityValueLabel.Text = "" + this.tensIntensity;
                this.tensIntensityChange = true;

                this.WriteSettingsChange(SettingChange.TensIntensity);
            }
        }

        protected void OnTensPlus10Clicked(object sender, EventArgs args)
        {
            if (this.tensIntensity < RelaxLegsDevicePage.MAX_TENS_INTENSITY)
            {
                // Clamped at the maximum, for example 95 + 10 = 105 becomes 99.
                this.tensIntensity += 10;
                if (this.tensIntensity > RelaxLegsDevicePage.MAX_TENS_INTENSITY)
                {
                    this.tensIntensity = RelaxLegsDevicePage.MAX_TENS_INTENSITY;
                }
                this.TensIntensityValueLabel.Text = "" + this.tensIntensity;
                this.tensIntensityChange = true;

                this.WriteSettingsChange(SettingChange.TensIntensity);
            }
        }

        private void WriteSettingsChangeOld(SettingChange changedSetting)
        {
            // Sends only when no earlier packet is awaiting its one-second check and the manager
            // is present, enabled and connected.
            if (!this.waitForSendingData && this.bluetoothManager != null && this.bluetoothManager.IsBluetoothEnabled && this.bluetoothManager.IsConnected)
            {
                using (MemoryStream packet = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(packet))
                    {
                        int type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_HOME;
                        switch (changedSetting)
                        {
                            case SettingChange.Heat:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_HEAT_SETTING;
                                break;
                            case SettingChange.Massage:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_MASSAGE_SETTING;
                                break;
                            case SettingChange.TensIntensity:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_TENS_INTENSITY_SETTING;
                                break;
                            case SettingChange.TensProgram:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_TENS_PROGRAM_SETTING;
                                break;
                        }
                        writer.Write((byte)type);
                        writer.Write((byte)this.massageProgram);
                        writer.Write((byte)this.heatData);
                        writer.Write((byte)this.tensIntensity);
                        // This packet sends the TENS program plus one, while CodeAndSendSettings
                        // sends it unchanged.
                        writer.Write((byte)(this.tensProgram + 1));
                    }
                    this.sentToDeviceMassage = this.massageProgram;
                    this.sentToDeviceHeat = this.heatData;
                    this.sentToDeviceTensIntensity = this.tensIntensity;
                    this.sentToDeviceTensProgram = this.tensProgram;
                    this.dataSentToDevice = true;
                    this.waitForSendingData = true;
                    this.lastSettingChanged = changedSetting;
                    bluetoothManager.WriteCharacteristicChange(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_6, packet.ToArray());
                }
                new Task(async () =>
                {
                    // After one second, the values last reported by the device are compared with
                    // those sent.
                    await Task.Delay(1000);
                    if (this.sentToDeviceTensProgram != this.receivedFromDeviceTensProgram ||
                            this.sentToDeviceTensIntensity != this.receivedFromDeviceTensIntensity ||
                            this.sentToDeviceMassage != this.receivedFromDeviceMassage ||
                            this.sentToDeviceHeat != this.receivedFromDeviceHeat)
                    {
                        SettingChange change = SettingChange.Massage;
                        // Only the first mismatch, in the order program, intensity, heat, massage,
                        // is restored to the sent value; that setting's packet type is then used
                        // to resend through WriteSettingsChange.
                        if(this.sentToDeviceTensProgram != this.receivedFromDeviceTensProgram)
                        {
                            change = SettingChange.TensProgram;
                            this.tensProgram = this.sentToDeviceTensProgram;
                        }
                        else if(this.sentToDeviceTensIntensity != this.receivedFromDeviceTensIntensity)
                        {
                            change = SettingChange.TensIntensity;
                            this.tensIntensity = this.sentToDeviceTensIntensity;
                        }
                        else if(this.sentToDeviceHeat != this.receivedFromDeviceHeat)
                        {
                            change = SettingChange.Heat;
                            this.heatData = this.sentToDeviceHeat;
                        }
                        else if(this.sentToDeviceMassage != this.receivedFromDeviceMassage)
                        {
                            change = SettingChange.Massage;
                            this.massageProgram = this.sentToDeviceMassage;
                        }
                        this.dataSentToDevice = true;
                        this.WriteSettingsChange(change);
                    }
                    else
                    {
                        this.dataSentToDevice = false;
                        this.waitForSendingData = false;
                    }
                }).Start();
            }
        }


        private void WriteSettingsChange(SettingChange changedSetting)
        {
            // While a write is in progress only the changed setting is recorded; the delayed check
            // in CodeAndSendSettings compares the current fields with settingsSendt, so the newest
            // values still go out. For example, intensity 10 is sent, then two quick +1 presses
            // give 12, and 250 ms later one packet carries 12.
            if (!this.writingData)
            {
                this.CodeAndSendSettings(changedSetting);
            }
            else
            {
                this.lastSettingChanged = changedSetting;
            }
        }

        private void CodeAndSendSettings(SettingChange changedSetting)
        {
            // The gate is set before the connection check, so it stays set while disconnected
            // until OnDeviceConnected or OnDeviceDisconnected clears it.
            this.writingData = true;
            if (this.bluetoothManager != null && this.bluetoothManager.IsBluetoothEnabled && this.bluetoothManager.IsConnected)
            {
                using (MemoryStream packet = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(packet))
                    {
                        // Byte 0 is the packet type of the changed setting; each of the four enum
                        // values has a case, so the HOME default is always replaced. Bytes 1 to 4
                        // hold massage, heat, TENS intensity and TENS program, each cast to a
                        // byte.
                        int type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_HOME;
                        switch (changedSetting)
                        {
                            case SettingChange.Heat:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_HEAT_SETTING;
                                break;
                            case SettingChange.Massage:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_MASSAGE_SETTING;
                                break;
                            case SettingChange.TensIntensity:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_TENS_INTENSITY_SETTING;
                                break;
                            case SettingChange.TensProgram:
                                type = (int)AppConstants.DeviceResponsePacketType.RELAX_LEGS_CONTROLLER_TENS_PROGRAM_SETTING;
                                break;
                        }
                        writer.Write((byte)type);
                        writer.Write((byte)this.massageProgram);
                        writer.Write((byte)this.heatData);
                        writer.Write((byte)this.tensIntensity);
                        writer.Write((byte)this.tensProgram);
                    }
                    // Recorded before the write so that a device report arriving right after it
                    // can be matched in OnRelaxLegsSettingsUpdate.
                    this.settingsSendt[0] = this.massageProgram;
                    this.settingsSendt[1] = this.heatData;
                    this.settingsSendt[2] = this.tensIntensity;
                    this.settingsSendt[3] = this.tensProgram;
                    this.lastSettingChanged = changedSetting;
                    this.dataSendConfirmed = false;
                    // The writer has already disposed the stream, but MemoryStream.ToArray still
                    // returns its contents after it is closed.
                    bluetoothManager.WriteCharacteristicChange(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_6, packet.ToArray());
                    new Task(async () =>
                    {
                        // The gate reopens after 250 ms, so at most one packet goes out per
                        // interval and later changes are sent in one resend.
                        await Task.Delay(250);
                        this.writingData = false;
                        // a change made meanwhile is sent now
                        if (this.massageProgram != this.settingsSendt[0] || this.heatData != this.settingsSendt[1] ||
                                this.tensIntensity != this.settingsSendt[2] || this.tensProgram != this.settingsSendt[3])
                        {
                            this.WriteSettingsChange(this.lastSettingChanged);
                        }
                    }).Start();
                }
            }
        }

        public void OnRelaxLegsSettingsUpdate(int massage, int heat, int tensIntensitySetting, int tensProgramSetting)
        {
            // The usage timers follow what the device reports, not what the page requested; a
            // value above zero counts as active.
            Utilities.Utility.COUNT_USAGE_TIME(massage > 0, ref this.startMassage, ref this.massageTimeSec);
            Utilities.Utility.COUNT_USAGE_TIME(heat > 0, ref this.startHeat, ref this.heatTimeSec);
            Utilities.Utility.COUNT_USAGE_TIME(tensIntensitySetting > 0, ref this.startTens, ref this.tensTimeSec);
            this.settingsReceived[0] = massage;
            this.settingsReceived[1] = heat;
            this.settingsReceived[2] = tensIntensitySetting;
            this.settingsReceived[3] = tensProgramSetting;
            // An exact match with the last packet confirms the write and lets the heat buttons and
            // pickers work again.
            if (this.settingsReceived[0] == this.settingsSendt[0] && this.settingsReceived[1] == this.settingsSendt[1] &&
                    this.settingsReceived[2] == this.settingsSendt[2] && this.settingsReceived[3] == this.settingsSendt[3])
            {
                this.dataSendConfirmed = true;
                this.waitForUpdatedData = false;
            }
            else if(this.massageProgram == 0 && this.heatData == 0 && this.tensProgram == 0 && this.tensIntensity == 0)
            {
                this.heatData = heat;
                this.massageProgram = massage;
                this.tensIntensity = tensIntensitySetting;
                this.tensProgram = tensProgramSetting;
                this.UpdateUi();
            }
            else
            {
                // A report that arrives during the 250 ms write window is ignored; the delayed
                // check in CodeAndSendSettings handles any change made meanwhile.
                if(!this.writingData)
                {
                    // An unconfirmed write whose report disagrees is sent again with the page's
                    // values, and input is blocked until a report matches. For example, the page
                    // sends intensity 20 and the device reports 15, so 20 is sent again; when 20
                    // comes back, the write is confirmed.
                    if (!this.dataSendConfirmed)
                    {
                        this.waitForUpdatedData = true;
                        this.WriteSettingsChange(this.lastSettingChanged);
                    }
                    else
                    {
                        // After a confirmed write, a report that differs is taken as the device's
                        // own current state and shown.
                        this.heatData = heat;
                        this.massageProgram = massage;
                        this.tensIntensity = tensIntensitySetting;
                        this.tensProgram = tensProgramSetting;
                        this.waitForUpdatedData = false;
                        this.UpdateUi();
                    }
                }
            }
        }


        private void UpdateUi()
        {
            // The controls are touched on the main thread, and pickers are set only when their
            // index differs; TENS program 0 gives index -1, which leaves the picker with no
            // selection.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (this.MassageProgramPicker.SelectedIndex != this.massageProgram)
                {
                    this.MassageProgramPicker.SelectedIndex = this.massageProgram;
                }
                this.HeatFootLevelLabel.Text = "" + this.heatData;
                this.TensIntensityValueLabel.Text = "" + this.tensIntensity;
                if (this.TensProgramPicker.SelectedIndex != (this.tensProgram - 1))
                {
                    this.TensProgramPicker.SelectedIndex = this.tensProgram - 1;
                }
            });
        }

        public void OnCharacteristicValueUpdate(String charUuid, byte[] raw)
        {
        }

        /// <summary>
        /// The method has no await, so it runs synchronously and builds the charts from the list it
        /// is given.
        /// </summary>
        public async Task DatabaseDeviceUseCompleteAsync(List<DeviceUsageDbItem> list)
        {
            GenerateBarChartsFromData(list);
        }

        public async Task DatabaseDeviceUseSaveItemCompleteAsync()
        {
            // Reloads all usage items for this device's address, including any item just saved,
            // and rebuilds every chart.
            List<DeviceUsageDbItem> list = await App.DeviceUseManager.GetItemsForDeviceAsync(this.panelData.DevicePhysicalAddress);
            GenerateBarChartsFromData(list);
        }

        public async Task DatabaseDeviceUseChangedAsync()
        {
            List<DeviceUsageDbItem> list = await App.DeviceUseManager.GetItemsForDeviceAsync(this.panelData.DevicePhysicalAddress);
            GenerateBarChartsFromData(list);
        }

        /*********************/
        /** Create bar charts */
        /*********************/
        private void GenerateBarChartsFromData(List<DeviceUsageDbItem> list)
        {
            // The first pass collects each distinct calendar month of the session start times, in
            // the order the months first appear in the list; an item belongs to a month when its
            // start is at or after the month start and before the month end.
            List<BarChartItemUi> barCharts = new List<BarChartItemUi>();

            List<DateTime> monthStart = new List<DateTime>();
            List<DateTime> monthEnd = new List<DateTime>();
            List<string> monthString = new List<string>();
            foreach (DeviceUsageDbItem item in list)
            {
                DateTime dt = item.SessionStart;
                if (monthStart.Count == 0)
                {
                    monthStart.Add(Utilities.Utility.FIND_START_TIME_IN_MONTH(dt));
                    monthEnd.Add(Utilities.Utility.FIND_END_TIME_IN_MONTH(dt));
                    monthString.Add(Utilities.Utility.FIND_MONTH_YEAR_TEXT_STRING(dt));
                }
                else
                {
                    bool inList = false;
                    for (int i = 0; i < monthStart.Count; i++)
                    {
                        if (dt >= monthStart[i] && dt < monthEnd[i])
                        {
                            inList = true;
                            break;
                        }
                    }
                    if (!inList)
                    {
                        monthStart.Add(Utilities.Utility.FIND_START_TIME_IN_MONTH(dt));
                        monthEnd.Add(Utilities.Utility.FIND_END_TIME_IN_MONTH(dt));
                        monthString.Add(Utilities.Utility.FIND_MONTH_YEAR_TEXT_STRING(dt));
                    }
                }
            }
            for (int i = 0; i < monthStart.Count; i++)
            {
                BarChartItemUi item = new BarChartItemUi();

                // Each value in the returned array is counted and added to the usage total only if
                // it is zero or more; values below zero are skipped.
                double[] sessionDurations = Utilities.Utility.FIND_DATA_IN_TIME_PERIOD(monthStart[i], monthEnd[i], list);

                double totalTime = 0;
                int totalDays = 0;
                foreach (double data in sessionDurations)
                {
                    if (data >= 0)
                    {
                        totalDays++;
                        totalTime += data;
                    }
                }
                // The cast to int drops fractional seconds, for example 3725.8 becomes 3725
                // seconds, which is 1 hour 2 minutes 5 seconds.
                string totalTimeString = Utilities.Utility.CREATE_STRING_FROM_TIME_SPAN(new TimeSpan(0, 0, (int)totalTime));

                double totalSessionTime = 0;
                // The session total sums SessionDurationSec of every item that starts within the
                // month, independent of the per-entry values above.
                foreach (DeviceUsageDbItem dbItem in list)
                {
                    if (dbItem.SessionStart >= monthStart[i] && dbItem.SessionStart < monthEnd[i])
                    {
                        totalSessionTime += dbItem.SessionDurationSec;
                    }
                }
                string totalSessionString = Utilities.Utility.CREATE_STRING_FROM_TIME_SPAN(new TimeSpan(0, 0, (int)totalSessionTime));
                // totalDays is an integer, so this format gives a plain number such as "12".
                string totalDaysString = String.Format("{0:0.#}", totalDays);
                string[] statistics = { totalTimeString, totalDaysString, totalSessionString };

                item.SetDataItems(sessionDurations);
                item.SetStatistics(statistics);
                item.SetStatisticsDescriptors(DESCRIPTION_STRINGS);
                item.SetHeader(monthString[i]);
                barCharts.Add(item);
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                // The layout is cleared and every chart is inserted at index 0, so the month built
                // last ends up on top; for months found as January then March, March is shown
                // above January.
                this.HistoryStackLayout.Children.Clear();

                foreach (BarChartItemUi ui in barCharts)
                {
                    this.HistoryStackLayout.Children.Insert(0, ui);
                    ui.UpdateAllData();
                    ui.AdjustFontSizeTextData();
                }
            });
        }
    }
}
