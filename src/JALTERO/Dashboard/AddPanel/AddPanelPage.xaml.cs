/*
 * Shows the choices for adding a dashboard panel: a fixed pain-logging entry and one entry for
 * each recognized Bluetooth LE device found while scanning. Once StartScanning runs, every device
 * goes through BluetoothDeviceDiscovered, both live discoveries and ones the adapter already
 * lists. That method skips repeat IDs, sorts devices by name, and leaves out any address already
 * present in panelsList, which OnAppearing loads. Tapping a device entry saves a device record and
 * a panel through CreateAndAddDevicePanel, stops scanning and pops the page. The pain-logging
 * entry opens its own setup page instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using JALTERO.Business;

using JALTERO.Bluetooth;
using JALTERO.Model;
using JALTERO.UiControls;

namespace JALTERO.Dashboard.AddPanel
{
    public partial class AddPanelPage : ContentPage, BluetoothCallbackView
    {
        /// <summary>
        /// Only created when Bluetooth is off, so that BluetoothNotEnabled can ask it to turn the
        /// radio on; it is set to null again whenever scanning is stopped from this page.
        /// </summary>
        private BluetoothDeviceManager bluetoothManager;

        /// <summary>
        /// Filled asynchronously by OnAppearing, so it can still be null when the first devices
        /// arrive; the already-added check in BluetoothDeviceDiscovered is then skipped, and
        /// CreateAndAddDevicePanel treats null as an empty list.
        /// </summary>
        List<PanelSyncItem> panelsList;

        /// <summary>
        /// Every device seen by this page, recognized or not; it stops repeat discovery events from
        /// creating duplicate entries and is searched by physical address when an entry is tapped.
        /// </summary>
        private List<IBluetoothDevice> scannedDevices = new List<IBluetoothDevice>();

        public AddPanelPage()
        {
            InitializeComponent();
            // The pain-logging entry is inserted at index 1, after the first child declared in the
            // XAML layout and ahead of device entries, which are appended later; the layout must
            // already hold at least one child or Insert throws.
            var addPanelGenericItemPainLog = new AddPanelGenericItem();
            addPanelGenericItemPainLog.SetText("Pain Logging", "Add a pain logging panel to keep track of your pain. Select area" +
            " and intensity in the next window to get started. Pain logging can be a very efficient pain managment " +
            "tool, and a valuable resource when communicating your pain with others (like your doctor or therapist). Your pain loggi" +
            "ng will also be used to generate specialized tips.");
            AddTapGestureRecognizer(addPanelGenericItemPainLog, DashboardPanelType.PainLogging);
            AddPanelStackLayout.Children.Insert(1, addPanelGenericItemPainLog);

            // The "?" toolbar button opens this page's info dialog, marshalled onto the UI thread.
            var tbiInfo = new ToolbarItem("?", null, () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    InfoDialog.DisplayInfoDialog(this, PageTypeEnum.AddPanel);
                });
            });
            ToolbarItems.Add(tbiInfo);
        }

        /// <summary>
        /// For PainLogging, the tap leaves this page for the pain setup page; for any other type it
        /// builds a panel object and saves it without opening anything.
        /// </summary>
        private void AddTapGestureRecognizer(View v, DashboardPanelType type)
        {
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += async (s, e) =>
            {
                if (type == DashboardPanelType.PainLogging)
                {
                    if (App.Adapter.IsBluetoothLeAvailable)
                    {
                        // Scanning calls on the adapter are guarded by BLE availability here as in
                        // StartScanning.
                        App.Adapter.StopScanningForDevices();
                    }
                    Navigation.PushAsync(new FirstPainLoggingPage());
                    // Removing this page after the push means going back from the pain setup page
                    // skips past this page.
                    Navigation.RemovePage(this);
                }
                else
                {
                    PanelSyncItem panel;

                    // Device panel types get a PanelItemDevice, and any type not listed falls back
                    // to a plain PanelSyncItem.
                    switch (type)
                    {
                        case DashboardPanelType.ChangeArm:         panel = new PanelItemDevice(); break;
                        case DashboardPanelType.ChangeNeck:        panel = new PanelItemDevice(); break;
                        case DashboardPanelType.ActivateKnee:      panel = new PanelItemDevice(); break;
                        case DashboardPanelType.RelaxLegs:         panel = new PanelItemDevice(); break;
                        case DashboardPanelType.PainLogging:       panel = new PanelItemPain(); break;
                        default:                        panel = new PanelSyncItem(); break;
                    }

                    // Awaiting the empty ContinueWith continuation instead of the save itself
                    // means a failed save does not raise an exception in this handler.
                    await App.PanelItemManager.SaveItemAsync(panel).ContinueWith(t => { });
                }
            };
            v.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// This overload attaches a tap recognizer whose handler is empty, so taps on that item do
        /// nothing.
        /// </summary>
        private void AddTapGestureRecognizer(AddPanelGenericItem v)
        {
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
            };
            v.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// Called through BluetoothCallbackView once Bluetooth is on; it shows the scanning
        /// indicator and runs StartScanning again, which now gets past the enabled check and really
        /// scans.
        /// </summary>
        public void OnBluetoothEnabled()
        {
            Device.BeginInvokeOnMainThread(() => 
            {
                ScanningActivityIndicator.IsVisible = true;
                ScanningActivityIndicator.IsRunning = true;
                ScanningLabel.Text = "Scanning for devices...";
                ScanningLabel.IsVisible = true;
            });
            StartScanning();
        }

        public void StartScanning()
        {
            if (App.Adapter.IsBluetoothLeAvailable)
            { 
                // Removing the handler before adding it keeps exactly one subscription when
                // StartScanning runs more than once, for example first with Bluetooth off and
                // again from OnBluetoothEnabled; without it, each discovery would be handled
                // twice.
                App.Adapter.DeviceDiscovered -= BluetoothDeviceDiscovered;
                App.Adapter.DeviceDiscovered += BluetoothDeviceDiscovered;
                // With the radio off, the manager is created with this page as its callback view,
                // the user is prompted, and no scan starts until OnBluetoothEnabled calls back.
                if (!App.Adapter.IsBluetoothEnabled)
                {
                    bluetoothManager = new BluetoothDeviceManager(App.Adapter, this);
                    BluetoothNotEnabled();
                    return;
                }

                Device.BeginInvokeOnMainThread(() => 
                {
                    ScanningActivityIndicator.IsVisible = true;
                    ScanningActivityIndicator.IsRunning = true;
                    ScanningLabel.Text = "Scanning for devices...";
                    ScanningLabel.IsVisible = true;
                });
                // After the scan starts, devices the adapter already holds are fed through the
                // same handler as live discoveries so they get entries too; ToList takes a copy,
                // because the adapter's collection can change while the scan runs.
                App.Adapter.StartScanningForDevices();

                // Check if already connected / Bounded
                foreach(var device in App.Adapter.DiscoveredDevices.ToList())
                {
                    var e = new DeviceDiscoveredEventArgs();
                    e.Device = device;
                    BluetoothDeviceDiscovered(this,e);
                }
            }
            else
                DisplayAlert("Missing Bluetooth Smart", "Your device does not have Bluetooth Smart compatability. You will not be able to connect to JALTERO devices.", "OK");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The continuation runs off the UI thread; if loading failed, t.Result throws inside
            // the continuation and panelsList keeps its old value.
            App.PanelItemManager.GetItemsAsync().ContinueWith(t => { panelsList = t.Result; });
        }

        protected override void OnDisappearing()
        {
             // The stop runs on a separate task after a 250 ms delay, and base.OnDisappearing does
             // not wait for it; scanning is stopped and the manager dropped only if the adapter
             // still reports a scan in progress.
             new Task(async () => 
                 {
                    await Task.Delay(250);
                    if (App.Adapter.IsScanning)
                    {
                        App.Adapter.StopScanningForDevices();
                        if (bluetoothManager != null)
                        {
                            bluetoothManager = null;
                        }
                    }
                 }).Start();
            
            base.OnDisappearing();
        }

        /// <summary>
        /// On Android the user can confirm, and the page then shows "Enabling Bluetooth..." and
        /// calls the manager created in StartScanning just before this call. iOS only tells the
        /// user to use Settings, and other platforms get no prompt.
        /// </summary>
        public void BluetoothNotEnabled()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                string options = "";

                if (Device.OS == TargetPlatform.Android)
                {
                    options = "Press OK to enable Bluetooth and connect to device";

                    if (await DisplayAlert ("Bluetooth not enabled", options, "OK", "Cancel" ) ) 
                    {
                        Device.BeginInvokeOnMainThread(() => 
                        {
                            ScanningActivityIndicator.IsVisible = true;
                            ScanningActivityIndicator.IsRunning = true;
                            ScanningLabel.Text = "Enabling Bluetooth...";
                            ScanningLabel.IsVisible = true;
                        });

                        //we have user permission so try 
                        bluetoothManager.EnableBluetooth (false);
                    }
                } 
                else if (Device.OS == TargetPlatform.iOS)
                {
                    options = "Go to settings and enable Bluetooth to connect to devices.";

                    await DisplayAlert ("Enable Bluetooth", options, "OK");
                }
            });
        }

        /// <summary>
        /// The connection and scan-state callbacks have empty bodies, so these events have no
        /// effect on this page.
        /// </summary>
        public void OnDeviceConnected()
        {

        }

        public void OnDeviceDisconnected()
        {

        }

        public void OnStartScanning()
        {

        }

        public void OnStopScanning()
        {

        }

        #region modify_new_devices
        #region add_devices
        public void BluetoothDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
        {
            // The ID check goes through the whole list without breaking early; any match marks the
            // device as already handled.
            bool isItemAlreadyAdded = false;
            foreach (var item in scannedDevices)
            {
                if (item.ID == e.Device.ID)
                {
                    isItemAlreadyAdded = true;
                }
            }
            // This default is replaced in each recognized-name branch; in every other case
            // shouldAdd stays false, so no entry is made with it.
            var connectingJalteroType = DashboardPanelType.ChangeArm;

            if (!isItemAlreadyAdded)
            { 
                // The device is recorded before it is sorted, so nameless or unknown devices are
                // also remembered and not handled again on later events.
                scannedDevices.Add(e.Device);
                var devName = e.Device.Name;
                PanelSyncItem devicePanel = new PanelSyncItem();
                string devFriendlyName = "NA";
                string devInfoText = "NA";
                bool shouldAdd = false;

                var devicePhysicalAddress = App.Adapter.GetDevicePhysicalAddress(e.Device);

                // A null name leaves shouldAdd false, so no entry is shown for that device.
                if (devName != null)
                {
                    // Matching is case-insensitive because the name is upper-cased, and the first
                    // matching branch wins. Example: "Jaltero-KneeX" becomes "JALTERO-KNEEX",
                    // matches neither CHANGE nor NECKX, then matches KNEEX and becomes
                    // ActivateKnee.
                    if (devName.ToUpper().Contains("CHANGE") || devName.ToUpper().Contains("NECKX"))
                    {
                        
                        devFriendlyName = "JALTERO Change";
                        // The generic Change type puts off the choice between neck and arm until
                        // the entry is tapped.
                        connectingJalteroType = DashboardPanelType.Change;
                        shouldAdd = true;
                    }

                    else if (devName.ToUpper().Contains("ACTIVATEKNEE") || devName.ToUpper().Contains("KNEEX"))
                    {
                        devFriendlyName = "JALTERO Activate Knee";
                        connectingJalteroType = DashboardPanelType.ActivateKnee;
                        shouldAdd = true;
                    }

                    else if (devName.ToUpper().Contains("RELAXLEGS") || devName.ToUpper().Contains("LEGX") || devName.ToUpper().Contains("026TREMOLO01"))
                    {
                        devFriendlyName = "JALTERO Relax Legs";
                        connectingJalteroType = DashboardPanelType.RelaxLegs;
                        shouldAdd = true;
                    }

                    else
                    {
                        devFriendlyName = "Unkown Device, name: " + devName;
                        shouldAdd = false;
                    }
                }

                // A device whose physical address matches a panel already loaded gets no entry,
                // even when its name is recognized.
                if (panelsList != null)
                {
                    foreach (var existingPanel in panelsList)
                    {
                        if (devicePhysicalAddress.Equals(existingPanel.DevicePhysicalAddress))
                        {
                            shouldAdd = false;
                        }
                    }
                }

                if (shouldAdd)
                {
                    devInfoText = devFriendlyName + " device found. Tap to add the device to your devices.";
                    var addPanelGenericItem = new AddPanelGenericItem();
                    addPanelGenericItem.SetText(devFriendlyName, devInfoText);
                    addPanelGenericItem.DevicePhysicalAddress = devicePhysicalAddress;
                    AddPanelStackLayout.Children.Add(addPanelGenericItem);
                    // The tap recognizer goes on the item's inner grid (GenericItemGridPublic) and
                    // not on the item itself.
                    AddPanelToDashboardTapGestureRecognizer(addPanelGenericItem, connectingJalteroType);
                }
            }
        }

        /// <summary>
        /// Each device case finds the scanned device whose address matches the entry, saves it with
        /// the chosen DeviceType, stops scanning and pops back. The inner break leaves only the
        /// foreach, and the outer break leaves the switch.
        /// </summary>
        private void AddPanelToDashboardTapGestureRecognizer(AddPanelGenericItem v, DashboardPanelType type)
        {
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += async (s, e) =>
            {
                switch (type)
                {
                    case DashboardPanelType.ChangeArm:
                        foreach (var device in scannedDevices)
                        {
                            if (v.DevicePhysicalAddress.Equals(App.Adapter.GetDevicePhysicalAddress(device)))
                            {
                                CreateAndAddDevicePanel(device, DeviceType.ChangeArm);
                                StopScanningAndRelaseBt();
                                await Navigation.PopAsync();

                                break;
                            }
                        }

                        break;

                    case DashboardPanelType.Change:

                        DeviceType JalteroType;

                        // DisplayAlert returns true only for the accept button (the neck label),
                        // so any other answer, including cancel, gives ChangeArm.
                        if (await DisplayAlert("Device type", "Select device type", DeviceType.ChangeNeck.ToFriendlyString(), DeviceType.ChangeArm.ToFriendlyString()))
                        {
                            JalteroType = DeviceType.ChangeNeck;
                        }
                        else
                        {
                            JalteroType = DeviceType.ChangeArm;
                        }

                        foreach (var device in scannedDevices)
                        {
                            if (v.DevicePhysicalAddress.Equals(App.Adapter.GetDevicePhysicalAddress(device)))
                            {
                                switch (JalteroType)
                                {
                                    case DeviceType.ChangeNeck:
                                        CreateAndAddDevicePanel(device, DeviceType.ChangeNeck);
                                        break;
                                    case DeviceType.ChangeArm:
                                        CreateAndAddDevicePanel(device, DeviceType.ChangeArm);
                                        break;
                                };

                                StopScanningAndRelaseBt();
                                await Navigation.PopAsync();
                                break;
                            }
                        }

                        break;

                    case DashboardPanelType.ActivateKnee:
                        foreach (var device in scannedDevices)
                        {
                            if (v.DevicePhysicalAddress.Equals(App.Adapter.GetDevicePhysicalAddress(device)))
                            {
                                CreateAndAddDevicePanel(device, DeviceType.ActivateKnee);
                                StopScanningAndRelaseBt();
                                await Navigation.PopAsync();

                                break;
                            }
                        }
                        break;

                    case DashboardPanelType.RelaxLegs:
                        foreach (var device in scannedDevices)
                        {
                            if (v.DevicePhysicalAddress.Equals(App.Adapter.GetDevicePhysicalAddress(device)))
                            {
                                CreateAndAddDevicePanel(device, DeviceType.RelaxLegs);
                                StopScanningAndRelaseBt();
                                await Navigation.PopAsync();

                                break;
                            }
                        }
                        break;

                    // Tips, PainLogging and Community entries never get this handler from
                    // BluetoothDeviceDiscovered, and these cases do nothing.
                    case DashboardPanelType.Tips:
                    break;

                    case DashboardPanelType.PainLogging:
                    break;

                    case DashboardPanelType.Community:
                    break;
                }
            };
            v.GenericItemGridPublic.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// Unsubscribing stops late discovery events from adding entries to a page that is being
        /// popped. The work runs on an unawaited task, so the caller's PopAsync proceeds at the
        /// same time.
        /// </summary>
        private void StopScanningAndRelaseBt()
        {
            new Task(() =>
            {
                App.Adapter.DeviceDiscovered -= BluetoothDeviceDiscovered;
                App.Adapter.StopScanningForDevices();
                if (bluetoothManager != null)
                {
                    bluetoothManager = null;
                }
            }).Start();
        }

        /// <summary>
        /// Checks the address against the loaded panels once more and, if none has it, saves both a
        /// device record and a panel tied to the current user.
        /// </summary>
        private void CreateAndAddDevicePanel(IBluetoothDevice device, DeviceType type)
        {
            // Add panel only if it does not exist
            var shouldAdd = true;
            // Panels without a physical address are skipped by the null check, and a null list
            // counts as having no panels.
            foreach (var panel in panelsList ?? new List<PanelSyncItem>())
            {
                if (panel.DevicePhysicalAddress != null)
                {
                    if(panel.DevicePhysicalAddress.Equals( App.Adapter.GetDevicePhysicalAddress(  device)))
                    {
                        shouldAdd = false;
                        break;
                    }
                }
            }
            if (shouldAdd)
            {
                var user = App.PanelItemManager.client.CurrentUser;

                // Without a signed-in user, the records are stored under
                // App.USER_NOT_AUTHENTICATED.
                var userToken = App.USER_NOT_AUTHENTICATED;

                if (user != null)
                    userToken = user.UserId;

                // Save physicl device and panel

                var _device = new DeviceDbItem();

                _device.PhysicalAddress = App.Adapter.GetDevicePhysicalAddress(device);
                _device.UserToken = userToken;
                // The same DeviceType number is stored as the device Type here and as both
                // DashboardPanelCode and DeviceTypeCode on the panel below. For example,
                // ActivateKnee is written as one integer in all three fields.
                _device.Type = (int)type;
                
                // Neither save is awaited, so this method returns before either write finishes,
                // and errors from them are not seen here.
                App.DeviceItemManager.SaveItemAsync(_device,false);
                
                PanelSyncItem panel = new PanelSyncItem();
                panel.DashboardPanelCode = (int) type;
                panel.DeviceTypeCode = (int) type;
                panel.DevicePhysicalAddress = App.Adapter.GetDevicePhysicalAddress(device);
                panel.UserToken = userToken;

                App.PanelItemManager.SaveItemAsync(panel, false);
            }
        }

        #endregion add_devices

        #endregion modify_new_devices

        #region not_used

        /// <summary>
        /// These settings, characteristic and battery callbacks have empty bodies, so updates that
        /// reach this page are ignored.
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

        public void OnCharacteristicValueUpdate(string charUuid, double value)
        {

        }

        public void OnCharacteristicValueUpdate(string charUuid, byte[] raw)
        {

        }

        public void OnBatteryStatusUpdate(int batteryStatus)
        {

        }
        #endregion not_used
    }
}
