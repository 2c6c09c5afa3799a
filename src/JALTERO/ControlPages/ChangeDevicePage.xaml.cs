/*
 * Connects to one muscle-activity sensor over Bluetooth and shows its live stream and active time
 * as bars and numbers. It also sends alert time and sensitivity settings, reads the history stored
 * on the device, saves it as alerts, and draws one bar chart per day from the database.
 * SetPanelData must run first, because the panel item supplies the device type and address used by
 * later calls. Bluetooth and database callbacks can arrive off the main thread, so UI changes go
 * through Device.BeginInvokeOnMainThread. Volatile flags and buffers carry state between those
 * callbacks and the background task that waits for history reads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JALTERO.Bluetooth;
using JALTERO.Business;
using JALTERO.DataAccess;
using JALTERO.Model;
using JALTERO.Resx;
using JALTERO.UiControls;
using JALTERO.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALTERO.ControlPages
{
    public partial class ChangeDevicePage : ContentPage, BluetoothCallbackView, AlertDbQueryCaller
    {
        IBarChartControl barChart;

        /// <summary>
        /// Set while a connection attempt is pending. It is cleared on connect and when the page
        /// disappears. OnAppearing checks it together with a null manager to decide whether to
        /// reconnect.
        /// </summary>
        volatile bool isConnecting = false;
        /// <summary>
        /// Panel item from SetPanelData. Its device type code and physical address drive the
        /// connection, alert limits, saved alerts and database queries.
        /// </summary>
        volatile PanelSyncItem panelData;
        /// <summary>
        /// Set to null in OnDisappearing and rebuilt in OnAppearing, which is why callbacks check
        /// it for null before use.
        /// </summary>
        volatile BluetoothDeviceManager bluetoothManager;
        Label liveMuscleActivityLabel;

        /// <summary>
        /// Constant true, so the constructor always shows the connection and battery grid.
        /// </summary>
        const bool SHOW_ACTIVITY_INDICATOR_AND_BATTERY = true;
        bool alertStored;

        bool showSettings;
        /// <summary>
        /// Alert limit in seconds and the full scale of the load bar. For example, 10 active
        /// seconds against a 20 second limit fills half the bar width.
        /// </summary>
        int alertTime = AppConstants.DEVICE_CHANGE_NECK_ALERT_TIME_LIMIT_SEC;

        const string DATE_FORMAT = "dd.MM.yyyy";
        DateTime dateDisplayed;

        /// <summary>
        /// With min, sets the full scale of the live bar: a stream value equal to
        /// LIVE_MUSCLE_ACTIVITY_MAX - min fills the whole width.
        /// </summary>
        int LIVE_MUSCLE_ACTIVITY_MAX = AppConstants.CHANGE_MAX_VALUE_LIVE_BAR;

        bool dataIsLoaded;

        double min;

        string dataValue = "0.0";

        /// <summary>
        /// Labels for the three statistic columns of each daily chart, in the order
        /// GenerateBarChartsFromData builds them: running average over days, day total, average
        /// rest time.
        /// </summary>
        private static readonly string[] DESCRIPTION_STRINGS = {
            AppResources.DashboardPanelChangeDataSubtextLeft,
            AppResources.DashboardPanelChangeDataSubtextCenter,
            AppResources.DashboardPanelChangeDataSubtextRight
        };

        public ChangeDevicePage(IBluetoothAdapter adapter)
        {
            InitializeComponent();
            // The page passes itself as the callback view, so connection, scan, battery and
            // characteristic events come back to the methods below.
            bluetoothManager = new BluetoothDeviceManager(App.Adapter, this);

            barChart = DependencyService.Get<IBarChartControl>();
            // Registers for alert database notifications; OnDisappearing removes the registration.
            App.AlertItemManager.AddListener(this);

            // Keeps boxViewInitialWidth in step with layout, so both bars scale to the current
            // parent width.
            SizeChanged += OnSizeChanged;

            // The last argument is the toolbar priority: the help item gets 0 and settings gets 1.
            var infoToolbarItem = new ToolbarItem("?", null, () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    InfoDialog.DisplayInfoDialog(this, PageTypeEnum.ChangeControl);
                });
            }, ToolbarItemOrder.Default, 0);
            ToolbarItems.Add(infoToolbarItem);
            ToolbarItems.Add(new ToolbarItem("Settings", null, OnToggleSettingsClicked, ToolbarItemOrder.Default, 1));

            if (SHOW_ACTIVITY_INDICATOR_AND_BATTERY)
            {
                ConnectionAndBatteryGrid.IsVisible = true;
            }
        }         

        /// <summary>
        /// Flips the settings state and shows or hides the settings grid. The three history buttons
        /// are hidden in both states.
        /// </summary>
        void OnToggleSettingsClicked()
        {
            showSettings = !showSettings;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (showSettings)
                {
                    SettingsGrid.IsVisible = true;
                    ReadHistoryFromDeviceButton.IsVisible = false;
                    LoadHistoryData.IsVisible = false;
                    ClearHistoryData.IsVisible = false;
                }
                else
                {
                    SettingsGrid.IsVisible = false;
                    ReadHistoryFromDeviceButton.IsVisible = false;
                    LoadHistoryData.IsVisible = false;
                    ClearHistoryData.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// Maps the picker index to seconds: indexes 0 to 8 give 2, 5, 10, 20, 30, 45, 60, 120 or
        /// 240. Any other index, such as -1 when nothing is selected, falls back to the neck
        /// default.
        /// </summary>
        void OnEmgAlertTimeLimitPickerSelectedIndexChange(Object sender, EventArgs args)
        {
            var selectedIndex = EmgAlertTimeLimitPicker.SelectedIndex;
            int alertTime = 2;
            switch (selectedIndex)
            {
                case 0:
                    {
                        alertTime = 2;
                        break;
                    }
                case 1:
                    {
                        alertTime = 5;
                        break;
                    }
                case 2:
                    {
                        alertTime = 10;
                        break;
                    }
                case 3:
                    {
                        alertTime = 20;
                        break;
                    }
                case 4:
                    {
                        alertTime = 30;
                        break;
                    }
                case 5:
                    {
                        alertTime = 45;
                        break;
                    }
                case 6:
                    {
                        alertTime = 60;
                        break;
                    }
                case 7:
                    {
                        alertTime = 120;
                        break;
                    }
                case 8:
                    {
                        alertTime = 240;
                        break;
                    }
                default:
                    {
                        alertTime = AppConstants.DEVICE_CHANGE_NECK_ALERT_TIME_LIMIT_SEC;
                        break;
                    }
            }
            // The local variable shadows the field, so this assignment is what makes the new limit
            // scale the load bar before it is sent to the device.
            this.alertTime = alertTime;
            bluetoothManager.SendAlertTimeSetting(alertTime);
        }


        /// <summary>
        /// Maps indexes 0 to 7 to 0.5, 2, 5, 10, 20, 40, 60 or 80 percent; any other index keeps
        /// 0.5.
        /// </summary>
        void OnEmgSensitivityLimitPickerSelectedIndexChange(Object sender, EventArgs args)
        {
            var selectedIndex = EmgSensitivityLimitPicker.SelectedIndex;
            double value = 0.5;
            switch (selectedIndex)
            {
                case 0:
                    {
                        value = 0.5;
                        break;
                    }
                case 1:
                    {
                        value = 2;
                        break;
                    }
                case 2:
                    {
                        value = 5;
                        break;
                    }
                case 3:
                    {
                        value = 10;
                        break;
                    }
                case 4:
                    {
                        value = 20;
                        break;
                    }
                case 5:
                    {
                        value = 40;
                        break;
                    }
                case 6:
                    {
                        value = 60;
                        break;
                    }
                case 7:
                    {
                        value = 80;
                        break;
                    }
            }

            // Turns the percentage into stream units and adds BASE_NOISE back, matching the raw
            // values the device sends before noise is subtracted. For example, with a scale of
            // 200, index 3 gives 10 * 200 * 0.01 = 20, plus BASE_NOISE.
            var percentageSenstivity = value * (LIVE_MUSCLE_ACTIVITY_MAX - min) * 0.01;
            percentageSenstivity += AppConstants.BASE_NOISE;
            bluetoothManager.SendAlertSensitivitySetting(percentageSenstivity);

        }


        public void OnSizeChanged(Object sender, EventArgs args)
        {
            // Both the live bar and the load bar use this one parent width as their full length.
            boxViewInitialWidth = LiveMuscleActivityBoxView.ParentView.Width;
        }

        bool hasBoxViewInitialView;
        double boxViewInitialWidth;

        public double muscleActivityValue = 0;

        /// <summary>
        /// Stores the panel item and picks the alert limit for neck or arm devices; other types
        /// keep the current limit. It then starts the Bluetooth connection and starts a database
        /// history load without awaiting it.
        /// </summary>
        public void SetPanelData(PanelSyncItem panelData)
        {
            this.panelData = panelData;
            if (panelData.DeviceTypeCode == (int)DeviceType.ChangeNeck)
            {
                alertTime = AppConstants.DEVICE_CHANGE_NECK_ALERT_TIME_LIMIT_SEC;

            }
            else if (panelData.DeviceTypeCode == (int)DeviceType.ChangeArm)
            {
                alertTime = AppConstants.DEVICE_CHANGE_ARM_ALERT_TIME_LIMIT_SEC;

            }
            ConnectToPanelDataDevice();

            DatabaseAlertChangedAsync();


            Device.BeginInvokeOnMainThread(() =>
            {
                Title = ((DeviceType)panelData.DeviceTypeCode).ToFriendlyString();
            });
        }


        /// <summary>
        /// Tells the manager the device type before connecting by physical address. The spinner
        /// replaces the Bluetooth icon until OnDeviceConnected. These UI lines run on the calling
        /// thread.
        /// </summary>
        void ConnectToPanelDataDevice()
        {
            isConnecting = true;
            bluetoothManager.SetDeviceType((DeviceType)panelData.DeviceTypeCode);
            bluetoothManager.ConnectToKnownDevice(panelData.DevicePhysicalAddress);
            ConnectingToBluetoothActivityIndicator.IsVisible = true;
            ConnectingToBluetoothActivityIndicator.IsRunning = true;
            BluetoothIconImage.IsVisible = false;


        }

        public void BluetoothNotEnabled()
        {
            // On OK the continuation asks the manager to enable Bluetooth; on Cancel nothing else
            // happens.
            DisplayAlert("Bluetooth not enabled", "Press OK to enable Bluetooth and connect to device", "OK", "Cancel")
            .ContinueWith(t =>
            {
                if (t.Result)
                {
                    bluetoothManager.EnableBluetooth(true);
                }
            });
        }

        void LoadDataForPage()
        {

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // After the page reappears, the manager is null and no attempt is pending. A new
            // manager is then built and reconnects with the stored panel data.
            App.AlertItemManager.AddListener(this);
            if (!isConnecting && bluetoothManager == null)
            {
                bluetoothManager = new BluetoothDeviceManager(App.Adapter, this);
                ConnectToPanelDataDevice();

            }

            // dataIsLoaded flips to true once, so LoadDataForPage runs only on the first
            // appearance.
            if (!dataIsLoaded)
            {
                LoadDataForPage();
                dataIsLoaded = !dataIsLoaded;
            }

            // Reads the bar width and label again on each appearance, as well as on size changes.
            boxViewInitialWidth = LiveMuscleActivityBoxView.ParentView.Width;
            liveMuscleActivityLabel = LiveMuscleActivityLevel;

			// OnDisappearing clears the recognizers, so each appearance adds exactly one tap
			// handler on the live bar.
			var tapLeftGesture = new TapGestureRecognizer();
			tapLeftGesture.Tapped += (s, e) =>
			{
				ResetLiveMaxLimit();
			};
			LiveMuscleActivityBoxView.GestureRecognizers.Add(tapLeftGesture);
		}

		protected override void OnDisappearing()
		{
			// Unregisters, removes gestures, disconnects and drops the manager. Later callbacks
			// then skip Bluetooth work, and OnAppearing can build a new one.
			App.AlertItemManager.RemoveListener(this);
			LiveMuscleActivityBoxView.GestureRecognizers.Clear();
			if (bluetoothManager != null)
			{
				bluetoothManager.DisconnectFromDevice();
			}
			bluetoothManager = null;
			isConnecting = false;
			base.OnDisappearing();
		}

		public void OnDeviceConnected()
		{
			// Clears the pending flag at once; the UI swap from spinner to battery and Bluetooth
			// icon is queued to the main thread.
			isConnecting = false;
			Device.BeginInvokeOnMainThread(() =>
			{
				ConnectingToBluetoothActivityIndicator.IsRunning = false;
				ConnectingToBluetoothActivityIndicator.IsVisible = false;
				BatteryStatusLabel.IsVisible = true;
				BluetoothIconImage.IsVisible = true;
			});
		}

		public void OnDeviceDisconnected()
		{
			// Shows the spinner, blanks both labels and collapses both bars to width zero.
			Device.BeginInvokeOnMainThread(() =>
			{
				BluetoothIconImage.IsVisible = false;
				BatteryStatusLabel.IsVisible = false;

				ConnectingToBluetoothActivityIndicator.IsVisible = true;
				ConnectingToBluetoothActivityIndicator.IsRunning = true;

				LiveMuscleActivityLevel.Text = "  ";
				LiveMuscleActivityBoxView.HorizontalOptions = LayoutOptions.Start;
				LiveMuscleActivityBoxView.WidthRequest = 0;

				MuscleLoadLabel.Text = "  ";
				LiveMuscleLoadLevelBoxView.HorizontalOptions = LayoutOptions.Start;
				LiveMuscleLoadLevelBoxView.WidthRequest = 0;
			});
			// Scanning restarts for the same address only while a manager exists; after the page
			// has disappeared it is null.
			if (bluetoothManager != null)
			{
				bluetoothManager.StartScanningForDevice(panelData.DevicePhysicalAddress);
			}
		}

		public void OnStartScanning()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				BluetoothIconImage.IsVisible = false;
				BatteryStatusLabel.IsVisible = false;
				ConnectingToBluetoothActivityIndicator.IsVisible = true;
				ConnectingToBluetoothActivityIndicator.IsRunning = true;
			});
		}
		public void OnStopScanning()
		{

		}

		// Bluetooth callbacks
		public void OnCharacteristicValueUpdate(String charUuid, double value)
		{

			// Stream values are reduced by the noise floor and clamped at zero when
			// SUBTRACT_BASE_NOISE is set. Each value is then divided by the live scale: with a
			// scale of 200, a value of 50 gives 0.25, a bar a quarter of the width wide and the
			// text 25.
			if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.CHANGE_STREAM))
			{
				if (AppConstants.SUBTRACT_BASE_NOISE)
				{
					value -= AppConstants.BASE_NOISE;

					if (value < 0)
					{
						value = 0;
					}
				}


				Device.BeginInvokeOnMainThread(() =>
				{


					var percentageActivity = value / (LIVE_MUSCLE_ACTIVITY_MAX - min);
					var procPosition = boxViewInitialWidth * percentageActivity;

					// The format "0." rounds to a whole number with no decimals.
					string percentageText = string.Format("{0:0.}", (percentageActivity * 100));

					LiveMuscleActivityLevel.IsEnabled = true;
					LiveMuscleActivityLevel.Text = percentageText;
					LiveMuscleActivityBoxView.HorizontalOptions = LayoutOptions.Start;
					LiveMuscleActivityBoxView.WidthRequest = procPosition;
				});

			}
			else if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.CHANGE_ACTIVITY_UPDATE))
			{
				// Activity updates carry active seconds. They are divided by alertTime for the
				// bar, so 15 seconds with a 30 second limit fills half the width, and the label
				// shows the whole seconds followed by sec.
				Device.BeginInvokeOnMainThread(() =>
				{
					var percentageActivity = value / alertTime;
					var procPosition = boxViewInitialWidth * percentageActivity;
					string formatedString = string.Format("{0:0.}", value) + " sec";
					MuscleLoadLabel.Text = formatedString;
					LiveMuscleLoadLevelBoxView.HorizontalOptions = LayoutOptions.Start;
					LiveMuscleLoadLevelBoxView.WidthRequest = procPosition;
				});
			}
		}

		private void ResetLiveMaxLimit()
		{
		}

		public void OnBatteryStatusUpdate(int batteryStatus)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// Battery level in percent, written on the main thread.
				BatteryStatusLabel.Text = batteryStatus + "%";
			});
		}

		public void OnBluetoothEnabled()
		{
		}

		/// <summary>
		/// Part of the BluetoothCallbackView interface; this page does nothing with these device
		/// settings.
		/// </summary>
		public void OnRelaxLegsSettingsUpdate(int massage, int heat, int tensIntensity, int tensProgram)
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
		/// One flag per history characteristic. They are set when the raw value arrives, polled by
		/// the task in ReadHistoryFromDevice, and reset after each read.
		/// </summary>
		volatile bool dataReadMetaComplete = false ;
		volatile bool dataReadAtt0Complete = false;
		volatile bool dataReadAtt1Complete = false;

		/// <summary>
		/// Raw buffers from the last history read. DecodeRawDataFromHistory takes the pending bytes
		/// from them.
		/// </summary>
		volatile byte[] dataMeta;
		volatile byte[] dataAtt0;
		volatile byte[] dataAtt1;

		/// <summary>
		/// Poll limit: 40 polls at 200 ms give about 8 seconds before a read is abandoned.
		/// </summary>
		volatile int killWaitingForReading = 40;

		/// <summary>
		/// Keep at most one device read and one database load running at a time.
		/// </summary>
		volatile bool readingHistory = false;
		volatile bool loadingHistory = false;

		public void OnCharacteristicValueUpdate(String charUuid, byte[] raw)
		{

			// The meta record is checked first: if it reports pending bytes and no read is
			// running, a full history read starts. The meta buffer and its flag are then stored
			// like the two data buffers below.
			if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_META))
			{
				var numberOfDataPoints = FindNumberOfDataValuesStored(raw);

				if (numberOfDataPoints > 0)
				{
					if (!readingHistory)
					{
						ReadHistoryFromDevice();
					}
				}

				dataReadMetaComplete = true;

				dataMeta = raw;
			}
			else if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_ATT0))
			{
				dataReadAtt0Complete = true;
				dataAtt0 = raw;
			}
			else if (charUuid.ToUpper().Equals(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_ATT1))
			{
				dataReadAtt1Complete = true;
				dataAtt1 = raw;
			}
		}

		/// <summary>
		/// One 8-byte history record. Bytes 0 to 3 are a little-endian timestamp in seconds and
		/// bytes 4 and 5 a little-endian active tick count; bytes 6 and 7 are not read. For
		/// example, 10 00 00 00 2C 01 gives timeStamp 16 and activeTicks 300.
		/// </summary>
		public class DataReadHistoryItem
		{
			public long timeStamp;
			public int activeTicks;

			public DataReadHistoryItem(byte[] data)
			{
				long byte4b0 = data[0] & 0xFF;
				long byte4b1 = data[1] & 0xFF;
				long byte4b2 = data[2] & 0xFF;
				long byte4b3 = data[3] & 0xFF;

				timeStamp = (byte4b0) | (byte4b1 << 8) | (byte4b2 << 16) | (byte4b3 << 24);

				int byte2b1 = data[4] & 0xFF;
				int byte2b0 = data[5] & 0xFF;

				activeTicks = byte2b1 | byte2b0 << 8;
			}
		}

		public static List<DataReadHistoryItem> ParseByteArray(byte[] data)
		{
			var parsedData = new List<DataReadHistoryItem>();
			// Integer division drops trailing bytes that do not fill a record, so 20 bytes give 2
			// records.
			var length = data.Length / 8;
			
			for (int j = 0; j < length; j++)
			{
				var dataCopy = new byte[8];
				Array.Copy(data, j * 8, dataCopy, 0, 8);
				parsedData.Add(new DataReadHistoryItem(dataCopy));
			}
			return parsedData;
		}

		public void OnReadHistoryClicked(Object sender, EventArgs args)
		{
			ReadHistoryFromDevice();
		}

		/// <summary>
		/// Only one read runs at a time. The method asks the manager for the history
		/// characteristics, shows the busy state (the spinner only when not on Android), and polls
		/// the flags every 200 ms on a background task. After a complete read it decodes and saves
		/// the records, clears device history if decoding returned true, and reloads charts from
		/// the database. After a timeout it only clears the busy state.
		/// </summary>
		private void ReadHistoryFromDevice()
		{

			if (!readingHistory)
			{
				readingHistory = true;
				if (bluetoothManager != null)
				{
					bluetoothManager.ReadChangeHistory();
				}
				Device.BeginInvokeOnMainThread(() =>
				{
					IsBusy = true;
					if (Device.OS != TargetPlatform.Android)
					{
						LoadingHistoryActivityIndicator.IsVisible = true;
						LoadingHistoryActivityIndicator.IsRunning = true;
					}

				});

				new Task(async () =>
				{
					int waitCount = 0;
					do
					{
						// At the limit the flags are forced true to end the loop. waitCount then
						// equals the limit, which the check below treats as a timeout.
						if (waitCount == killWaitingForReading)
						{
							dataReadMetaComplete = true;
							dataReadAtt0Complete = true;
							dataReadAtt1Complete = true;
						}
						else
						{
							waitCount++;
							await Task.Delay(200);
						}
					} while (!(dataReadMetaComplete && dataReadAtt0Complete && dataReadAtt1Complete));

					// Flags are reset before decoding, so a new read can start while this one is
					// processed.
					readingHistory = false;
					dataReadMetaComplete = false;
					dataReadAtt0Complete = false;
					dataReadAtt1Complete = false;

					if (waitCount < killWaitingForReading)
					{
						if (await DecodeRawDataFromHistory() && bluetoothManager != null)
						{
							bluetoothManager.SendChangeClearHistory();
						}
						await StartLoadingHistoryFromDatabase();
						Device.BeginInvokeOnMainThread(() =>
						{
							IsBusy = false;
							if (Device.OS != TargetPlatform.Android)
							{
								LoadingHistoryActivityIndicator.IsRunning = false;
								LoadingHistoryActivityIndicator.IsVisible = false;

							}
						});
					}
					else
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							IsBusy = false;
							if (Device.OS != TargetPlatform.Android)
							{
								LoadingHistoryActivityIndicator.IsRunning = false;
								LoadingHistoryActivityIndicator.IsVisible = false;

							}
						});
					}
				}).Start();
			}
		}

		/// <summary>
		/// Reads the 10-byte meta record. Bytes 2-3 and 6-7 are two little-endian selectors, 4-5
		/// the start offset and 8-9 the end offset. Equal selectors mean the data lie in one
		/// buffer, giving end minus start. Unequal selectors mean the data run past 512 into the
		/// other buffer: start 500 and end 20 give 512 + 20 - 500 = 32. Other selector values, null
		/// or short input give 0.
		/// </summary>
		private int FindNumberOfDataValuesStored(byte[] raw)
		{
			if (raw == null || raw.Length < 10)
			{
				return 0;
			}
			var unixTimeByte0 = (raw[0]) & 0xFF;
			var unixTimeByte1 = (raw[1]) & 0xFF;
			var activeTicksSinceMidnightByte0b1 = (raw[2]) & 0xFF;
			var activeTicksSinceMidnightByte0b0 = (raw[3]) & 0xFF;

			var offsetByte0b1 = (raw[4]) & 0xFF;
			var offsetByte0b0 = (raw[5]) & 0xFF;

			var activeTicksSinceMidnightByte1b0 = (raw[6]) & 0xFF;
			var activeTicksSinceMidnightByte1b1 = (raw[7]) & 0xFF;

            var ticksByte1 = (activeTicksSinceMidnightByte1b0) | (activeTicksSinceMidnightByte1b1 << 8);
			var ticksByte0 = activeTicksSinceMidnightByte0b1 | activeTicksSinceMidnightByte0b0 << 8;

			int offset = offsetByte0b1 | offsetByte0b0 << 8;
			int offsetByte1 = (raw[8]) & 0xFF;
			int offsetByte2 = (raw[9]) & 0xFF;
			int offsetFromBluetoothDevice = offsetByte1 | offsetByte2 << 8;

			var bytesToDecode = 0;
			if (ticksByte0 == 0 && ticksByte1 == 0)
			{
				bytesToDecode = offsetFromBluetoothDevice - offset;
			}
			else if (ticksByte0 == 0 && ticksByte1 == 1)
			{
				bytesToDecode = 512 + offsetFromBluetoothDevice - offset;
			}
			else if (ticksByte0 == 1 && ticksByte1 == 1)
			{
				bytesToDecode = offsetFromBluetoothDevice - offset;
			}
			else if (ticksByte0 == 1 && ticksByte1 == 0)
			{
				bytesToDecode = 512 + offsetFromBluetoothDevice - offset;
			}
			return bytesToDecode;
		}

		private static bool IsRangeInside(byte[] data, int start, int end)
		{
			// Checks a half-open range: end may equal the length, and null data gives false.
			return data != null && start >= 0 && start <= end && end <= data.Length;
		}

		/// <summary>
		/// Runs on the thread pool and reads the meta layout described in
		/// FindNumberOfDataValuesStored. It checks that the chosen ranges fit the buffers, copies
		/// the pending bytes into one array, parses 8-byte records and saves them as alerts. It
		/// returns false when meta is missing or short, a range does not fit, or the count is
		/// negative; otherwise it returns true, even when nothing was saved.
		/// </summary>
		private Task<bool> DecodeRawDataFromHistory()
		{
			return Task.Run(async () =>
			{

				var meta = dataMeta;
				if (meta == null || meta.Length < 10)
				{
					return false;
				}

				var unixTimeByte0 = (dataMeta[0]) & 0xFF;
				var unixTimeByte1 = (dataMeta[1]) & 0xFF;
				var activeTicksSinceMidnightByte0b1 = (dataMeta[2]) & 0xFF;
				var activeTicksSinceMidnightByte0b0 = (dataMeta[3]) & 0xFF;

				var offsetByte0b1 = (dataMeta[4]) & 0xFF;
				var offsetByte0b0 = (dataMeta[5]) & 0xFF;

				var activeTicksSinceMidnightByte1b0 = (dataMeta[6]) & 0xFF;
				var activeTicksSinceMidnightByte1b1 = (dataMeta[7]) & 0xFF;

				int offset = offsetByte0b1 | offsetByte0b0 << 8;

				int offsetByte1 = (dataMeta[8]) & 0xFF;
				int offsetByte2 = (dataMeta[9]) & 0xFF;

                var ticksByte1 = (activeTicksSinceMidnightByte1b0) | (activeTicksSinceMidnightByte1b1 << 8);
				var ticksByte0 = activeTicksSinceMidnightByte0b1 | activeTicksSinceMidnightByte0b0 << 8;

				int offsetFromBluetoothDevice = offsetByte1 | offsetByte2 << 8;

				var bytesToDecode = 0;
				if (ticksByte0 == 0 && ticksByte1 == 0)
				{
					bytesToDecode = offsetFromBluetoothDevice - offset;
				}
				else if (ticksByte0 == 0 && ticksByte1 == 1)
				{
					bytesToDecode = 512 + offsetFromBluetoothDevice - offset;
				}
				else if (ticksByte0 == 1 && ticksByte1 == 1)
				{
					bytesToDecode = offsetFromBluetoothDevice - offset;
				}
				else if (ticksByte0 == 1 && ticksByte1 == 0)
				{
					bytesToDecode = 512 + offsetFromBluetoothDevice - offset;
				}

				bool rangesInside = true;
				if (ticksByte0 == 0 && ticksByte1 == 0)
				{
					rangesInside = IsRangeInside(dataAtt0, offset, offsetFromBluetoothDevice);
				}
				else if (ticksByte0 == 0 && ticksByte1 == 1)
				{
					rangesInside = IsRangeInside(dataAtt0, offset, 512) && IsRangeInside(dataAtt1, 0, offsetFromBluetoothDevice);
				}
				else if (ticksByte0 == 1 && ticksByte1 == 1)
				{
					rangesInside = IsRangeInside(dataAtt1, offset, offsetFromBluetoothDevice);
				}
				else if (ticksByte0 == 1 && ticksByte1 == 0)
				{
					rangesInside = IsRangeInside(dataAtt1, offset, 512) && IsRangeInside(dataAtt0, 0, offsetFromBluetoothDevice);
				}
				if (!rangesInside || bytesToDecode < 0)
				{
					return false;
				}

				// For selector values outside the four cases the count stays 0, so the array is
				// empty, no records are parsed and the result is true.
				byte[] dataArrayToParse = new byte[bytesToDecode];

				if (ticksByte0 == 0 && ticksByte1 == 0)
				{
					int dataArrayCounter = 0;
					for (int j = offset; j < offsetFromBluetoothDevice; j++)
					{
						dataArrayToParse[dataArrayCounter] = dataAtt0[j];
						dataArrayCounter += 1;
					}
				}
				else if (ticksByte0 == 0 && ticksByte1 == 1)
				{
					// Selectors 0 then 1 take the tail of buffer 0 from offset to 512, then the
					// head of buffer 1 up to the end offset. For example, offset 500 and end 20
					// copy 12 + 20 = 32 bytes.
					int dataArrayCounter = 0;
					for (int j = offset; j < 512; j++)
					{       // concatenate first
						dataArrayToParse[dataArrayCounter] = dataAtt0[j];
						dataArrayCounter += 1;
					}

					for (int j = 0; j < offsetFromBluetoothDevice; j++)
					{
						dataArrayToParse[dataArrayCounter] = dataAtt1[j];
						dataArrayCounter += 1;
					}
				}
				else if (ticksByte0 == 1 && ticksByte1 == 1)
				{

					int dataArrayCounter = 0;
					for (int j = offset; j < offsetFromBluetoothDevice; j++)
					{
						dataArrayToParse[dataArrayCounter] = dataAtt1[j];
						dataArrayCounter += 1;
					}
				}
				else if (ticksByte0 == 1 && ticksByte1 == 0)
				{
					// The mirror case takes the tail of buffer 1 first, then the head of buffer 0.
					int dataArrayCounter = 0;
					for (int j = offset; j < 512; j++)
					{       // concatenate first
						dataArrayToParse[dataArrayCounter] = dataAtt1[j];

						dataArrayCounter += 1;
					}

					for (int j = 0; j < offsetFromBluetoothDevice; j++)
					{
						dataArrayToParse[dataArrayCounter] = dataAtt0[j];
						dataArrayCounter += 1;
					}
				}
				var list = ParseByteArray(dataArrayToParse);

				if (list.Count > 0)
				{
					long unixTimeAtLastPackage = 0;
					
					// Records are saved only while a manager exists, since it supplies the start
					// time used for relative timestamps.
					if (bluetoothManager != null)
					{
						unixTimeAtLastPackage = bluetoothManager.GetSentStartTimeChangeDevice();

						var authorizedUserId = App.USER_NOT_AUTHENTICATED;
						if ((App.AlertItemManager.client != null) && (App.AlertItemManager.client.CurrentUser != null))
						{
							authorizedUserId = App.PainItemManager.client.CurrentUser.UserId;
						}

						var alertList = new List<MuscleActivityAlert>();
						foreach (var item in list)
						{
							// Timestamps below TIME_LIMIT_UNIX_TIME count as relative and are
							// shifted by the start time sent to the device, so 60 becomes that
							// start plus 60 seconds. Larger values are used as they are.
							if (item.timeStamp < AppConstants.TIME_LIMIT_UNIX_TIME)
							{
								item.timeStamp = item.timeStamp + unixTimeAtLastPackage;
							}
							var ma = new MuscleActivityAlert();
							// The alert limit follows the device type; other types keep the alert
							// default.
							if (panelData.DeviceTypeCode == (int)DeviceType.ChangeNeck)
							{
								ma.AlertLimitSec = AppConstants.DEVICE_CHANGE_NECK_ALERT_TIME_LIMIT_SEC;
							}
							else if (panelData.DeviceTypeCode == (int)DeviceType.ChangeArm)
							{
								ma.AlertLimitSec = AppConstants.DEVICE_CHANGE_ARM_ALERT_TIME_LIMIT_SEC;
							}
							// The epoch is converted to local time before the seconds are added,
							// so AlertTime is a local time.
							ma.AlertTime = new DateTime(1970, 1, 1).ToLocalTime().Add(TimeSpan.FromSeconds(item.timeStamp));
							ma.DevicePhysicalAddress = panelData.DevicePhysicalAddress;
							ma.DeviceTag = panelData.DeviceTag;
							ma.DeviceType = panelData.DeviceTypeCode;
							ma.UserToken = authorizedUserId;
							// Rest time is the record's active ticks minus
							// MUSCLE_ACTIVITY_ALERT_TIME_SEC.
							ma.RestTime = item.activeTicks - AppConstants.MUSCLE_ACTIVITY_ALERT_TIME_SEC;
							alertList.Add(ma);
						}
						await App.AlertItemManager.SaveItemsAsync(alertList, false);
					}
				}
				return true;
			});
		}

		public void OnLoadHistoryClicked(Object sender, EventArgs args)
		{
			// Not awaited; if a load is already running, this call returns at once.
			StartLoadingHistoryFromDatabase();
		}
				

		/// <summary>
		/// A call made while a load runs does nothing. Otherwise the method shows the busy state,
		/// queries the alerts stored for this device address, and passes them to the chart builder,
		/// which clears the busy state on the main thread.
		/// </summary>
		async Task StartLoadingHistoryFromDatabase()
		{
			if (!loadingHistory)
			{
				loadingHistory = true;
				Device.BeginInvokeOnMainThread(() =>
				{
					IsBusy = true;
					if (Device.OS != TargetPlatform.Android)
					{
						LoadingHistoryActivityIndicator.IsVisible = true;
						LoadingHistoryActivityIndicator.IsRunning = true;
					}
				});
				var historyList = await App.AlertItemManager.GetItemsAsync(panelData.DevicePhysicalAddress);
				GenerateBarChartsFromData(historyList);
				loadingHistory = false;
			}
		}

		public void OnClearHistoryClicked(Object sender, EventArgs args)
		{
			// Asks the device to clear its stored history; the local database is not touched.
			bluetoothManager.SendChangeClearHistory();
		}

		/// <summary>
		/// Groups alerts into days in order of first appearance, using Utility for each day's
		/// start, end and header text. Each day gets one chart with bar data from
		/// FIND_DATA_IN_TIME_PERIOD and three statistics. The first averages the positive values of
		/// days 0 to j over j + 1 days, so day totals 30 and 50 give 30, then 40. The second sums
		/// that day's positive values as whole seconds. The third averages RestTime over that day's
		/// alerts.
		/// </summary>
		private void GenerateBarChartsFromData(List<MuscleActivityAlert> list)
		{
			if (list != null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					List<BarChartItemUi> chartItems = new List<BarChartItemUi>();

					List<DateTime> dateStartTimePeriods = new List<DateTime>();
					List<DateTime> dateEndTimePeriods = new List<DateTime>();
					List<String> dateTexts = new List<String>();
					foreach (var item in list)
					{
						DateTime alertDay = item.AlertTime;
						if (dateStartTimePeriods.Count == 0)
						{
							dateStartTimePeriods.Add(Utility.FIND_START_TIME_IN_DAY(alertDay));
							dateEndTimePeriods.Add(Utility.FIND_END_TIME_IN_DAY(alertDay));
							dateTexts.Add(Utility.FIND_DAY_MONTH_YEAR_TEXT_STRING(alertDay));
						}
						else
						{
							bool inList = false;
							for (int j = 0; j < dateStartTimePeriods.Count; j++)
							{
								// A day window includes its start and excludes its end.
								if ((alertDay >= dateStartTimePeriods[j]) && (alertDay < dateEndTimePeriods[j]))
								{
									inList = true;
									break;
								}
							}
							if (!inList)
							{
								dateStartTimePeriods.Add(Utility.FIND_START_TIME_IN_DAY(alertDay));
								dateEndTimePeriods.Add(Utility.FIND_END_TIME_IN_DAY(alertDay));
								dateTexts.Add(Utility.FIND_DAY_MONTH_YEAR_TEXT_STRING(alertDay));
							}
						}
					}

					for (int j = 0; j < dateStartTimePeriods.Count; j++)
					{

						BarChartItemUi bch = new BarChartItemUi();
						double[] data = Utility.FIND_DATA_IN_TIME_PERIOD(dateStartTimePeriods[j], dateEndTimePeriods[j], list);
						double totalTime = 0;

						for (int k = 0; k <= j; k++)
						{
							double[] innerData = Utility.FIND_DATA_IN_TIME_PERIOD(dateStartTimePeriods[k], dateEndTimePeriods[k], list);
							foreach (var e in innerData)
							{
								if (e > 0)
								{
									totalTime += e;
								}
							}
						}
						double totalAvgTimePeriod = totalTime / (j + 1);

						int totalSeconds = 0;
						for (int k = 0; k < data.Length; k++)
						{
							if (data[k] > 0)
							{
								totalSeconds += (int)data[k];
							}
						}
						double totalRestTime = 0;

						int numberOfItemsInDay = 0;
						foreach (var item in list)
						{
							DateTime alertDay = item.AlertTime;
							if ((alertDay >= dateStartTimePeriods[j]) && (alertDay < dateEndTimePeriods[j]))
							{
								totalRestTime += item.RestTime;
								numberOfItemsInDay++;
							}
						}

						double averageRestTime = totalRestTime / numberOfItemsInDay;

						// Shows at most one decimal: 12.34 gives 12.3 and 40 gives 40.
						var formatString = "{0:0.#}";
						string text1 = string.Format(formatString, totalAvgTimePeriod);
						string text2 = string.Format(formatString, totalSeconds);
						string text3 = string.Format(formatString, averageRestTime);

						var useStrings = new string[] { text1, text2, text3 };
						bch.SetScaling(true);
						bch.SetDataItems(data);
						bch.SetStatistics(useStrings);
						bch.SetStatisticsDescriptors(DESCRIPTION_STRINGS);
						bch.SetHeader(dateTexts[j]);
						chartItems.Add(bch);
					}

					// Old charts are removed first, so a reload replaces the charts instead of
					// adding to them.
					HistoryStackLayout.Children.Clear();

					foreach (var item in chartItems)
					{
						LoadHistoryData.Text = "Load complete";
						// Inserting at index 0 puts the last day in list order at the top.
						HistoryStackLayout.Children.Insert(0, item);
						item.UpdateAllData();
						item.AdjustFontSizeTextData();
					}
					IsBusy = false;
					if (Device.OS != TargetPlatform.Android)
					{
						LoadingHistoryActivityIndicator.IsRunning = false;
						LoadingHistoryActivityIndicator.IsVisible = false;

					}
				});

			}
		}

		/// <summary>
		/// Text that does not parse as an integer is ignored. A parsed value always updates the
		/// field, but only a positive value is sent to the device.
		/// </summary>
		public void OnSendSettingButton(Object sender, EventArgs args)
		{
			int parsedAlertTime;
			if (!int.TryParse(AlertTimeSecEditor.Text, out parsedAlertTime))
			{
				return;
			}
			alertTime = parsedAlertTime;
			if (alertTime > 0)
			{
				bluetoothManager.SendAlertTimeSetting(alertTime);
			}
		}

		/// <summary>
		/// AlertItemManager callbacks: query results are ignored here, while a saved item or a
		/// database change reloads the charts.
		/// </summary>
		public void DatabaseAlertQueryComplete(List<MuscleActivityAlert> list)
		{
		}
		public void DatabaseAlertQueryDeviceComplete(List<MuscleActivityAlert> list)
		{
		}

		public async Task DatabaseAlertSaveItemCompleteAsync(String ID)
		{
			await StartLoadingHistoryFromDatabase();
		}

		public async Task DatabaseAlertChangedAsync()
		{
			await StartLoadingHistoryFromDatabase();
		}
	}
}
