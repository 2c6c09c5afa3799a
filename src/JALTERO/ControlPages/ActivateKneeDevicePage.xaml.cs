/*
 * Controls a Bluetooth knee device with a heat level from 0 to 3, a TENS intensity from 0 to 50
 * and a TENS program picker, and shows the device's usage history as monthly bar charts. Each
 * button or picker change clamps the value, updates its label and writes it as one byte through
 * WriteCharacteristicValue. Device notifications come back through the callback methods, which
 * update the same fields and labels on the main thread. Heat and TENS on/off changes pass their
 * start time and running total by ref to Utility.COUNT_USAGE_TIME. When database storage is
 * enabled, leaving the page saves one session record on a background task, and saved or changed
 * data rebuilds the charts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JALTERO.Bluetooth;
using JALTERO.DataAccess;
using JALTERO.Model;
using JALTERO.UiControls;
using JALTERO.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALTERO.ControlPages
{
    public partial class ActivateKneeDevicePage : ContentPage, BluetoothCallbackView, DeviceUseQueryCaller
    {
        /// <summary>
        /// Bounds applied by the TENS intensity buttons; the clamped value always fits in the
        /// single byte that is written.
        /// </summary>
        static int MIN_TENS_INTENSITY = 0;
        static int MAX_TENS_INTENSITY = 50;
        static int NUMBER_OF_TENS_PROGRAMS = 20;
        /// <summary>
        /// Upper bound for the heat buttons; the lower bound is a literal 0 in OnHeatMinus1Clicked.
        /// </summary>
        static int MAX_HEAT_LEVEL = 3;
        static string DATE_FORMAT = "dd.MM.yyyy";
        /// <summary>
        /// Three descriptors, in the same order as the three statistics built for each chart in
        /// GenerateBarChartsFromData.
        /// </summary>
        static string[] DESCRIPTION_STRINGS = { Resx.AppResources.DashboardPanelActivateDataSubtextLeft, Resx.AppResources.DashboardPanelActivateDataSubtextCenter, Resx.AppResources.DashboardPanelActivateDataSubtextRight };
        private IBarChartControl barChart;
        /// <summary>
        /// Set by SetPanelData and read without a null check by connecting, rescanning, saving and
        /// the database callbacks, so it must be set before any of those run.
        /// </summary>
        private volatile PanelSyncItem panelData;
        /// <summary>
        /// Set to null in OnDisappearing so that later callbacks stop writing and rescanning;
        /// OnAppearing creates a new manager when it finds null.
        /// </summary>
        private volatile BluetoothDeviceManager bluetoothManager;
        private ToolbarItem BatteryPercentToolbarItem;
        private volatile bool isConnecting;
        private volatile int tensIntensity;
        private volatile int tensProgram;
        private volatile int heatLevel;
        /// <summary>
        /// DateTime.MinValue means no connection has been seen since the last save; the first
        /// OnDeviceConnected sets it and SaveDeviceControlSession resets it.
        /// </summary>
        private DateTime startControl;
        private DateTime startHeat;
        private DateTime startTens;
        private double heatTimeSec;
        private double tensTimeSec;
        /// <summary>
        /// Starts true, and the first save turns it false, so only the first record saved in this
        /// page's life is flagged as a separate session.
        /// </summary>
        private volatile bool seperateSession = true;
        private bool UseDbStorage = AppConstants.ENABLE_DEVICE_USE_DB_STORAGE;

        /// <summary>
        /// The constructor creates the manager but does not connect; connecting starts in
        /// SetPanelData once the device address is known.
        /// </summary>
        public ActivateKneeDevicePage(IBluetoothAdapter adapter)
        {
            InitializeComponent();
            bluetoothManager = new BluetoothDeviceManager(App.Adapter, this);
            barChart = DependencyService.Get<IBarChartControl>();

            // The battery item only displays text and its action is empty; the battery callbacks
            // rewrite its Text.
            BatteryPercentToolbarItem = new ToolbarItem("--% batt.", null, () =>
            {
                //do nothing
            });
            ToolbarItems.Add(BatteryPercentToolbarItem);
            var item = new ToolbarItem("?", null, () =>
            {
                // The info dialog is opened through BeginInvokeOnMainThread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    InfoDialog.DisplayInfoDialog(this, UiControls.PageTypeEnum.ActivateKneeControl);
                });
            });
            ToolbarItems.Add(item);

            if (UseDbStorage)
            {
                App.DeviceUseManager.AddListener(this);
                seperateSession = true;
            }
        }

        /// <summary>
        /// Re-registers the database listener that OnDisappearing removed and reloads the charts,
        /// which needs panelData already set. If the page was left earlier, this builds a new
        /// manager and reconnects.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if(UseDbStorage)
            {
                App.DeviceUseManager.AddListener(this);
                DatabaseDeviceUseChangedAsync();
            }
            if(bluetoothManager == null)
            {
                bluetoothManager = new BluetoothDeviceManager(App.Adapter, this);
                ConnectToPanelDevice();
            }
        }

        protected override void OnDisappearing()
        {
            // The levels are zeroed here, before the save task starts, so the save task's own
            // "still running" additions for heat and TENS are skipped on this path.
            heatLevel = 0;
            tensIntensity = 0;
            tensProgram = 0;
            Utility.COUNT_USAGE_TIME(false, ref startHeat, ref heatTimeSec);
            Utility.COUNT_USAGE_TIME(false, ref startTens, ref tensTimeSec);

            App.DeviceUseManager.RemoveListener(this);
            new Task(()=>{
                if(UseDbStorage)
                {
                    SaveDeviceControlSession();
                }
            }).Start();

            // The manager is copied to a local before the field is cleared, so the background task
            // can still disconnect it while other callbacks already see null.
            BluetoothDeviceManager manager = bluetoothManager;
            bluetoothManager = null;
            new Task(()=>{
                if(manager != null)
                {
                    manager.DisconnectFromDevice();
                }
            }).Start();
                
            base.OnDisappearing();
        }

        /// <summary>
        /// Builds one usage record from the connection start and the heat and TENS totals, then
        /// resets the timing state. For example, startControl 10:00:00 and now 10:05:30 give a
        /// duration of 330 s.
        /// </summary>
        private void SaveDeviceControlSession()
        {
            if(UseDbStorage)
            {
                DateTime endControl = DateTime.Now;
                TimeSpan toSave = endControl.Subtract(startControl);
                // No connection was seen, so the duration is forced to zero. This keeps a MinValue
                // start from producing a huge span, and such a record is not saved further down.
                if (startControl == DateTime.MinValue)
                {
                    toSave = TimeSpan.FromSeconds(0);
                }
                double totalSeconds = toSave.TotalSeconds;
                DeviceUsageDbItem dbItem = new DeviceUsageDbItem();
                dbItem.DevicePhysicalAddress = panelData.DevicePhysicalAddress;
                dbItem.DeviceTag = panelData.DeviceTag;
                dbItem.DeviceType = panelData.DeviceTypeCode;
                dbItem.SessionStart = startControl;
                dbItem.SessionDurationSec = (int)totalSeconds;
                // An output that is still on adds its elapsed time since its start to the running
                // total before the total is stored.
                if (tensIntensity != 0 && startTens != DateTime.MinValue)
                {
                    tensTimeSec += DateTime.Now.Subtract(startTens).TotalSeconds;
                }
                dbItem.TensUsageSec = tensTimeSec;
                if (heatLevel != 0 && startHeat != DateTime.MinValue)
                {
                    heatTimeSec += DateTime.Now.Subtract(startHeat).TotalSeconds;
                }
                dbItem.HeatUsageSec = heatTimeSec;
                dbItem.SeperateSession = seperateSession;
                seperateSession = false;
                // The totals and the start are cleared even when the record is not saved, so the
                // next session starts from zero.
                tensTimeSec = 0;
                heatTimeSec = 0;
                startControl = DateTime.MinValue;

                string userToken = App.USER_NOT_AUTHENTICATED;
                if (App.DeviceUseManager.client.CurrentUser != null)
                {
                    userToken = App.DeviceUseManager.client.CurrentUser.UserId;
                }
                dbItem.UserToken = userToken;
                // Zero-length sessions are skipped; SaveItemAsync is not awaited.
                if(totalSeconds != 0)
                {
                    App.DeviceUseManager.SaveItemAsync(dbItem, false);
                }
            }
        }

        /// <summary>
        /// Stores the device description and connects right away when the manager exists and an
        /// address is present.
        /// </summary>
        public void SetPanelData(PanelSyncItem panelData)
        {
            this.panelData = panelData;
            if(bluetoothManager != null && panelData.DevicePhysicalAddress != null)
            {
                ConnectToPanelDevice();
            }
        }

        private void ConnectToPanelDevice()
        {
            if(bluetoothManager != null && panelData.DevicePhysicalAddress != null)
            {
                // The device type must be set before connecting, because the manager receives it
                // from the stored type code.
                bluetoothManager.SetDeviceType((Business.DeviceType)panelData.DeviceTypeCode);
                bluetoothManager.ConnectToKnownDevice(panelData.DevicePhysicalAddress);
            }
        }

        private void OnTensProgramPickerSelectedIndexChange (object sender, EventArgs args)
        {
            // The picker index is used directly as the program number and written as one byte.
            tensProgram = TensProgramPicker.SelectedIndex;
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)tensProgram);
            }

            WriteCharacteristicValue(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_PROGRAM, stream.ToArray());
        }

        public void OnDeviceConnected()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Only the first connection sets the start, so reconnects after a drop stay in the
                // same session.
                if (startControl == DateTime.MinValue)
                {
                    startControl = DateTime.Now;
                }
                ConnectingToBluetoothActivityIndicator.IsRunning = false;
                ConnectingToBluetoothActivityIndicator.IsVisible = false;
                BluetoothIconImage.IsVisible = true;
            });
        }

        /// <summary>
        /// Raw byte updates are not handled on this page.
        /// </summary>
        public void OnCharacteristicValueUpdate(String charUuid, byte[] raw)
        {
        }

        public void OnCharacteristicValueUpdate(string charUuid, double value)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The incoming UUID is upper-cased before the comparison, matching the
                // upper-casing applied on writes. The value is truncated to an int.
                if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_HEAT))
                {
                    heatLevel = (int)value;
                    HeatLevelLabel.Text = "" + heatLevel;
                } else if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_INTENSITY))
                {
                    tensIntensity = (int)value;
                    TensIntensityValueLabel.Text = "" + tensIntensity;
                } else if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_PROGRAM))
                {
                    tensProgram = (int)value;
                    TensProgramPicker.SelectedIndex  = tensProgram;
                }

            });
        }

        /// <summary>
        /// Resets the shown state to zero, ends heat and TENS timing, and then starts scanning for
        /// the same address again, unless the page has already detached the manager.
        /// </summary>
        public void OnDeviceDisconnected()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                BluetoothIconImage.IsVisible = false;
                BatteryPercentToolbarItem.Text = "--% batt.";
                ConnectingToBluetoothActivityIndicator.IsVisible = true;
                ConnectingToBluetoothActivityIndicator.IsRunning = true;

                heatLevel = 0;
                tensIntensity = 0;
                tensProgram = 0;
                Utility.COUNT_USAGE_TIME(false, ref startHeat, ref heatTimeSec);
                Utility.COUNT_USAGE_TIME(false, ref startTens, ref tensTimeSec);

                HeatLevelLabel.Text = 0 + "";
                TensIntensityValueLabel.Text = 0 + "";
                TensProgramPicker.SelectedIndex = tensProgram;

            });

            if(bluetoothManager != null)
            {
                // Scanning is started outside the main-thread block, so it may begin before the UI
                // reset has run.
                bluetoothManager.StartScanningForDevice(panelData.DevicePhysicalAddress);
            }
        }

        public void OnStartScanning()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                BluetoothIconImage.IsVisible = false;
                BatteryPercentToolbarItem.Text = "--% batt.";
                ConnectingToBluetoothActivityIndicator.IsVisible = true;
                ConnectingToBluetoothActivityIndicator.IsRunning = true;
            });
        }

        public void OnStopScanning()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                BatteryPercentToolbarItem.Text = "--% batt.";
                ConnectingToBluetoothActivityIndicator.IsRunning = false;
                ConnectingToBluetoothActivityIndicator.IsVisible = false;
            });
        }

        public void OnBatteryStatusUpdate(int batteryStatus)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                BatteryPercentToolbarItem.Text = batteryStatus + "%  batt.";
            });
        }

        public void BluetoothNotEnabled()
        {
            // The continuation runs after the dialog closes, and t.Result is true when OK was
            // pressed.
            DisplayAlert("Bluetooth not enabled", "Press OK to enable Bluetooth and connect to device", "OK", "Cancel").ContinueWith((t) =>
            {
                if (t.Result)
                {
                    bluetoothManager.EnableBluetooth(true);
                }
            });
        }

        public void OnBluetoothEnabled()
        {
        }

        /// <summary>
        /// Each click moves the level by one and clamps it. For example, at 3 a plus click gives 4,
        /// which is clamped back to 3, and 3 is still written.
        /// </summary>
        private void OnHeatPlus1Clicked(object sender, EventArgs args)
        {
            heatLevel++;
            if(heatLevel > MAX_HEAT_LEVEL)
            {
                heatLevel = MAX_HEAT_LEVEL;
            }
            HeatLevelLabel.Text = heatLevel+"";
            WriteHeatIntensity();
        }

        private void OnHeatMinus1Clicked(object sender, EventArgs args)
        {
            heatLevel--;
            if(heatLevel < 0)
            {
                heatLevel = 0;
            }
            HeatLevelLabel.Text = "" + heatLevel;
            WriteHeatIntensity();
        }

        /// <summary>
        /// For example, at 5 the minus-10 click gives -5, which is clamped to 0.
        /// </summary>
        protected void OnTensMinus10Clicked(object sender, EventArgs args)
        {
            tensIntensity -= 10;
            if (tensIntensity < MIN_TENS_INTENSITY)
            {
                tensIntensity = MIN_TENS_INTENSITY;
            }
            TensIntensityValueLabel.Text = "" + tensIntensity;
            WriteTensIntensity();
        }

        protected void OnTensMinus1Clicked(object sender, EventArgs args)
        {
            tensIntensity--;
            if (tensIntensity < MIN_TENS_INTENSITY)
            {
                tensIntensity = MIN_TENS_INTENSITY;
            }
            TensIntensityValueLabel.Text = "" + tensIntensity;
            WriteTensIntensity();
        }

        protected void OnTensPlus1Clicked(object sender, EventArgs args)
        {
            tensIntensity++;
            if (tensIntensity > MAX_TENS_INTENSITY)
            {
                tensIntensity = MAX_TENS_INTENSITY;
            }
            TensIntensityValueLabel.Text = "" + tensIntensity;
            WriteTensIntensity();
        }

        /// <summary>
        /// For example, at 45 the plus-10 click gives 55, which is clamped to 50.
        /// </summary>
        protected void OnTensPlus10Clicked(object sender, EventArgs args)
        {
            tensIntensity += 10;
            if (tensIntensity > MAX_TENS_INTENSITY)
            {
                tensIntensity = MAX_TENS_INTENSITY;
            }
            TensIntensityValueLabel.Text = "" + tensIntensity;
            WriteTensIntensity();
        }

        /// <summary>
        /// Intensity 0 counts as TENS off for usage timing. The timing is updated before the write,
        /// whether or not the write goes through.
        /// </summary>
        private void WriteTensIntensity()
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)tensIntensity);
            }
            Utility.COUNT_USAGE_TIME(tensIntensity != 0, ref startTens, ref tensTimeSec);
                
            WriteCharacteristicValue(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_INTENSITY, stream.ToArray());
        }

        private void WriteTensProgram()
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)tensProgram);
            }
            WriteCharacteristicValue(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_PROGRAM, stream.ToArray());
        }

        /// <summary>
        /// Heat level 0 counts as heat off for usage timing; otherwise this follows the same order
        /// as WriteTensIntensity.
        /// </summary>
        private void WriteHeatIntensity()
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)heatLevel);
            }
            Utility.COUNT_USAGE_TIME(heatLevel != 0, ref startHeat, ref heatTimeSec);

            WriteCharacteristicValue(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_HEAT, stream.ToArray());
        }

        /// <summary>
        /// Writes are dropped silently unless a manager exists, Bluetooth is enabled and the device
        /// is connected. The UUID is upper-cased before it is passed on.
        /// </summary>
        private void WriteCharacteristicValue(String characteristicUuidString, byte[] toWrite)
        {
            if (bluetoothManager != null
                && bluetoothManager.IsBluetoothEnabled
                && bluetoothManager.IsConnected)
            {
                bluetoothManager.WriteCharacteristicChange(characteristicUuidString.ToUpper(), toWrite);
            }
        }

        /// <summary>
        /// Heat changes reported by the settings callback update usage timing the same way a button
        /// press does; only the label update needs the main thread.
        /// </summary>
        public void OnActivateKneeSettingsHeatUpdate(int heatSetting)
        {
            heatLevel = heatSetting;
            Utility.COUNT_USAGE_TIME(heatLevel != 0, ref startHeat, ref heatTimeSec);
            Device.BeginInvokeOnMainThread(() =>
            {
                HeatLevelLabel.Text = "" + heatLevel;
            });
        }

        public void OnActivateKneeSettingsTensIntensityUpdate(int tensIntensitySetting)
        {
            tensIntensity = tensIntensitySetting;
            Utility.COUNT_USAGE_TIME(tensIntensity != 0, ref startTens, ref tensTimeSec);
            Device.BeginInvokeOnMainThread(() =>
            {
                TensIntensityValueLabel.Text = "" + tensIntensity;
            });
        }

        /// <summary>
        /// Program changes do not affect usage timing, unlike heat and intensity.
        /// </summary>
        public void OnActivateKneeSettingsTensProgramUpdate(int tensProgramSetting)
        {
            tensProgram = tensProgramSetting;
            Device.BeginInvokeOnMainThread(() =>
            {
                TensProgramPicker.SelectedIndex = tensProgramSetting;
            });
        }

        public void OnRelaxLegsSettingsUpdate(int massage, int heat, int tensIntensity, int tensProgram)
        {
            // Not Used
        }

        /// <summary>
        /// This callback receives the item list directly, while the two callbacks below query the
        /// items for this device's address themselves.
        /// </summary>
        public async Task DatabaseDeviceUseCompleteAsync(List<DeviceUsageDbItem> list)
        {
            await GenerateBarChartsFromData(list);
        }

        public async Task DatabaseDeviceUseSaveItemCompleteAsync()
        {
            List<DeviceUsageDbItem> list = await App.DeviceUseManager.GetItemsForDeviceAsync(panelData.DevicePhysicalAddress);
            await GenerateBarChartsFromData(list);
        }

        public async Task DatabaseDeviceUseChangedAsync()
        {
            List<DeviceUsageDbItem> list = await App.DeviceUseManager.GetItemsForDeviceAsync(panelData.DevicePhysicalAddress);
            await GenerateBarChartsFromData(list);
        }

        /// <summary>
        /// Groups sessions into calendar months, builds one chart per month, and then replaces the
        /// history layout on the main thread. An empty list produces no charts and only clears the
        /// layout.
        /// </summary>
        private async Task GenerateBarChartsFromData(List<DeviceUsageDbItem> list)
        {
            List<BarChartItemUi> barCharts = new List<BarChartItemUi>();

            //Construct Start Times List and End Times List
            List<DateTime> startTimes = new List<DateTime>();
            List<DateTime> endTimes = new List<DateTime>();
            //Construct Title Strings
            List<String> titleStrings = new List<string>();

            // startTimes, endTimes and titleStrings are parallel lists, each entry is added to all
            // three at once, and index i describes one month. For example, sessions in March,
            // March and April give two entries.
            foreach(DeviceUsageDbItem item in list)
            {
                DateTime time = item.SessionStart;
                if(startTimes.Count == 0)
                {
                    startTimes.Add(Utility.FIND_START_TIME_IN_MONTH(time));
                    endTimes.Add(Utility.FIND_END_TIME_IN_MONTH(time));
                    titleStrings.Add(Utility.FIND_MONTH_YEAR_TEXT_STRING(time));
                }
                else
                {
                    bool inList = false;
                    for(int i = 0; i< startTimes.Count; i++)
                    {
                        // Ranges are half-open, running from the month start up to but not
                        // including its end.
                        if(time >= startTimes[i] && time < endTimes[i])
                        {
                            inList = true;
                        }
                    }
                    if(!inList)
                    {
                        startTimes.Add(Utility.FIND_START_TIME_IN_MONTH(time));
                        endTimes.Add(Utility.FIND_END_TIME_IN_MONTH(time));
                        titleStrings.Add(Utility.FIND_MONTH_YEAR_TEXT_STRING(time));
                    }
                }
            }

            //Construct Bar Charts
            for (int i = 0; i < startTimes.Count; i++)
            {
                BarChartItemUi barChart = new UiControls.BarChartItemUi();
                // Entries below zero are excluded from both the day count and the summed time. The
                // day count is the number of entries that are zero or greater.
                double[] barChartData = Utility.FIND_DATA_IN_TIME_PERIOD(startTimes[i], endTimes[i], list);

                double totalSeconds = 0;
                int totalDays = 0;
                for (int j = 0; j < barChartData.Length; j++)
                {
                    if (barChartData[j] >= 0)
                    {
                        totalDays++;
                        totalSeconds += barChartData[j];
                    }
                }
                // The seconds total is truncated to int and passed as the seconds argument. For
                // example, 5400 gives 1:30:00.
                string totalTimeString = Utility.CREATE_STRING_FROM_TIME_SPAN(new TimeSpan(0, 0, (int)totalSeconds));

                // The third statistic sums the stored session durations of items in the same month
                // range, not the per-day data above.
                totalSeconds = 0;
                foreach (DeviceUsageDbItem item in list)
                {
                    if (item.SessionStart >= startTimes[i] && item.SessionStart < endTimes[i])
                    {
                        totalSeconds += item.SessionDurationSec;
                    }
                }
                string totalSessionString = Utility.CREATE_STRING_FROM_TIME_SPAN(new TimeSpan(0, 0, (int)totalSeconds));

                String[] statistics = {
                    totalTimeString,
                    string.Format("{0:0.#}", totalDays),
                    totalSessionString
                };

                barChart.SetDataItems(barChartData);
                barChart.SetStatistics(statistics);
                barChart.SetStatisticsDescriptors(DESCRIPTION_STRINGS);
                barChart.SetHeader(titleStrings[i]);

                barCharts.Add(barChart);
            }

            // The charts are built off the main thread, and only the layout change is posted to
            // it.
            Device.BeginInvokeOnMainThread(() =>
            {
                HistoryStackLayout.Children.Clear();
                foreach (UiControls.BarChartItemUi item in barCharts)
                {
                    // Each chart is inserted at the top, so the month added last to startTimes
                    // appears first.
                    HistoryStackLayout.Children.Insert(0, item);
                    item.UpdateAllData();
                    item.AdjustFontSizeTextData();
                }
            });
        }
    }
}
