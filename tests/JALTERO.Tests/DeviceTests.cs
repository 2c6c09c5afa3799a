/*
 * Holds the device test helpers and end-to-end tests of adding a device and of each control page.
 * Dev builds device files from the sample file, stores a device row and a panel, and taps the
 * dashboard panel to open a page. It also reads and writes characteristics through the adapter's
 * connected devices and reads private page fields by reflection. The tests go from the add-panel
 * page through the device choice to the stored rows, and cover the Bluetooth-off and
 * denied-permission paths. For Change, Activate Knee and Relax Legs they check live values, the
 * settings written, stored alerts and sessions, and the disconnect when the page is popped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content.PM;
using Android.Support.V4.Content;
using JALTERO.Bluetooth;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.Dashboard;
using JALTERO.Dashboard.AddPanel;
using JALTERO.Model;
using JALTERO.Resx;
using JALTERO.UiControls;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;
using static JALTERO.Tests.AppHarness;
using UUID = JALTERO.Bluetooth.BluetoothDefinedUUID.Characteristic;

namespace JALTERO.Tests
{
    // Helpers for the device tests: device files, panels, what the simulated device holds.
    static class Dev
    {
        /// <summary>
        /// The tests expect the three Jaltero devices at these addresses in the device file.
        /// </summary>
        public const string Change = "AA:BB:CC:DD:EE:01", Knee = "AA:BB:CC:DD:EE:02", Legs = "AA:BB:CC:DD:EE:03";

        // The sample device file, changed by edit.
        public static string Devices(Action<JObject> edit)
        {
            // Each call reads the file again, so one test's edits do not reach another.
            JObject file = JObject.Parse(File.ReadAllText(SampleDevicesPath));
            edit(file);
            return file.ToString();
        }

        /// <summary>
        /// Searches the characteristics of every device and service; First throws when no
        /// characteristic has the uuid, and if two devices share it, the first in file order is
        /// returned.
        /// </summary>
        public static JObject Char(JObject file, string uuid) => file["devices"].SelectMany(d => d["services"])
            .SelectMany(s => s["characteristics"]).Cast<JObject>().First(c => (string)c["uuid"] == uuid);

        // Stores the device row and panel as the add page does, then taps the panel on the dashboard.
        public static async Task<T> Open<T>(AppHarness app, DeviceType type, string address) where T : Page
        {
            // Saved for the not-authenticated user, the same user as the panel below.
            await App.DeviceItemManager.SaveItemAsync(new DeviceDbItem { PhysicalAddress = address, Type = (int)type, UserToken = App.USER_NOT_AUTHENTICATED }, false);
            await App.PanelItemManager.SaveItemAsync(new PanelSyncItem { DashboardPanelCode = (int)type, DeviceTypeCode = (int)type,
                DevicePhysicalAddress = address, UserToken = App.USER_NOT_AUTHENTICATED }, false);
            // Waits until the dashboard shows the panel for this address, then taps its frame.
            WaitFor(() => Descendants<DashboardItemGeneric>(app.Top(0))
                .First(p => p.panelData.DevicePhysicalAddress == address)).frame.SendTap();
            return app.WaitForPage<T>();
        }

        /// <summary>
        /// Looks only at connected devices, so it throws if the device is not connected or lacks
        /// the uuid.
        /// </summary>
        static IBluetoothCharacteristic Connected(string uuid) => App.Adapter.ConnectedDevices.SelectMany(d => d.Services)
            .SelectMany(s => s.Characteristics).First(c => c.Uuid == Guid.Parse(uuid));

        // The device's value (hex), read through the app's connection (the app hears the read as a report too).
        public static string Stored(string uuid)
        {
            Task<IBluetoothCharacteristic> read = Connected(uuid).ReadAsync();
            // Gives up after 2 s and returns null, so a read that never completes fails the
            // comparison instead of blocking the test.
            return read.Wait(2000) ? Convert.ToHexString(read.Result.Value) : null;
        }

        // Waits for the device to hold hex; the read after it comes after the device's echo of that write.
        public static void WaitStored(string uuid, string hex)
        {
            WaitFor(() => Stored(uuid) == hex);
            Stored(uuid);
        }

        // A change on the device itself (its own controls): notified like any write.
        public static void DeviceSets(string uuid, string hex) => Connected(uuid).Write(Convert.FromHexString(hex));

        /// <summary>
        /// nth picks among buttons with the same text in tree order; the tests use the first "+1"
        /// or "-1" for heat and the second for TENS.
        /// </summary>
        public static void Press(Page page, string text, int nth = 0) =>
            Descendants<Button>(page).Where(b => b.Text == text).ElementAt(nth).SendClicked();

        public static string[] ChartHeaders(Page page) => Descendants<BarChartItemUi>(page).Select(c => Dash.Text(c, "HeaderLabel")).ToArray();

        /// <summary>
        /// SingleOrDefault throws if two sessions fall on today.
        /// </summary>
        public static DeviceUsageDbItem TodaysSession(string address) => WaitFor(() =>
            App.DeviceUseManager.GetItemsForDeviceAsync(address).Result.SingleOrDefault(s => s.SessionStart.Date == DateTime.Today));

        /// <summary>
        /// Only alerts for the Change address, oldest first; the lambda yields null until exactly
        /// count of them exist.
        /// </summary>
        public static MuscleActivityAlert[] Alerts(int count) => WaitFor(() =>
            App.AlertItemManager.GetItemsAsync(Change).Result.OrderBy(a => a.AlertTime).ToArray() is var l && l.Length == count ? l : null);

        // Relax Legs: no settings packet on its way and the last one confirmed by the device.
        public static void Idle(RelaxLegsDevicePage page) => WaitFor(() => !Field<bool>(page, "writingData") && Field<bool>(page, "dataSendConfirmed"));

        public static void Sends(RelaxLegsDevicePage page, Action change, string packet)
        {
            // Waiting for idle before and after makes the checked packet the one the change
            // caused, and its echo confirmed before the next change.
            Idle(page);
            change();
            WaitStored(UUID.RELAX_LEGS_CONTROL_6, packet);
            Idle(page);
        }

        /// <summary>
        /// With these flags GetField finds only non-public instance fields visible on the runtime
        /// type; a private field of a base class is not found, GetField returns null and GetValue
        /// throws.
        /// </summary>
        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static void WaitText(Element root, string name, string text) => WaitFor(() => Dash.Text(root, name) == text);

        /// <summary>
        /// Sorted, so comparisons ignore the order in which the scan added items.
        /// </summary>
        public static string[] Listed(AddPanelPage page) =>
            Descendants<AddPanelGenericItem>(page).Select(i => Dash.Text(i, "AddPanelGenericTitle")).OrderBy(t => t).ToArray();
    }

    public class DeviceTests
    {
        [Fact]
        public async Task AddDevicePanelListsJalteroDevicesNotOnDashboardAndStoresChoice()
        {
            string devices = Dev.Devices(f =>
            {
                // scanned in file order: the unknown device and the one already on the dashboard come first
                var all = (JArray)f["devices"];
                // Index 2 is moved to the front as the device already on the dashboard; a
                // non-Jaltero device is then placed ahead of it.
                JToken legs = all[2];
                legs.Remove();
                all.Insert(0, legs);
                all.Insert(0, new JObject { ["name"] = "Acme Scale", ["address"] = "AA:BB:CC:DD:EE:09" });
            });
            using (var app = new AppHarness(devicesJson: devices))
            {
                // The Relax Legs panel already exists, so its device must not be listed.
                await App.PanelItemManager.SaveItemAsync(new PanelSyncItem { DashboardPanelCode = (int)DeviceType.RelaxLegs,
                    DeviceTypeCode = (int)DeviceType.RelaxLegs, DevicePhysicalAddress = Dev.Legs });
                // Location permission is denied before the add page opens and granted after the
                // scan, so opening the page requests it.
                Assert.Equal(Permission.Denied, ContextCompat.CheckSelfPermission(app.Activity, Android.Manifest.Permission.AccessFineLocation));
                var page = Dash.OpenAddPage(app);
                WaitFor(() => Dev.Listed(page).Length == 3);
                // Acme Scale and Relax Legs are left out; Pain Logging is listed alongside the
                // devices.
                Assert.Equal(new[] { "JALTERO Activate Knee", "JALTERO Change", "Pain Logging" }, Dev.Listed(page));
                Assert.Equal(Permission.Granted, ContextCompat.CheckSelfPermission(app.Activity, Android.Manifest.Permission.AccessFineLocation));

                Named<Grid>(Descendants<AddPanelGenericItem>(page)
                    .First(i => Dash.Text(i, "AddPanelGenericTitle") == "JALTERO Change"), "GenericItemGrid").SendTap();
                // Tapping Change asks for the variant: neck on accept, arm on cancel.
                Alert type = NextAlert();
                Assert.Equal((DeviceType.ChangeNeck.ToFriendlyString(), DeviceType.ChangeArm.ToFriendlyString()), (type.Accept, type.Cancel));
                // Answering false picks the arm.
                type.Answer(false);
                app.WaitForPage<DashboardPage>();
                WaitFor(() => Descendants<DashboardItemGeneric>(app.Top(0)).Any(p => Dash.Text(p, "TitleLabel") == AppResources.DashboardPanelChangeArmTitle));
                // Only the chosen device gets a row; the Relax Legs panel was stored without one.
                var device = Assert.Single(await App.DeviceItemManager.GetItemsAsync());
                Assert.Equal((Dev.Change, (int)DeviceType.ChangeArm), (device.PhysicalAddress, device.Type));
                var panel = (await App.PanelItemManager.GetItemsAsync()).Single(p => p.DevicePhysicalAddress == Dev.Change);
                // The arm choice sets both the panel code and the device type to ChangeArm.
                Assert.Equal(((int)DashboardPanelType.ChangeArm, (int)DeviceType.ChangeArm), (panel.DashboardPanelCode, panel.DeviceTypeCode));
            }
        }

        // A device tapped while the page's list of panels is not loaded (yet) is added all the same
        [Fact]
        public async Task AddDeviceBeforePanelListLoaded()
        {
            using (var app = new AppHarness())
            {
                var page = Dash.OpenAddPage(app);
                // With no Relax Legs panel here, four items are listed.
                WaitFor(() => Dev.Listed(page).Length == 4);
                typeof(AddPanelPage).GetField("panelsList", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, null);
                Named<Grid>(Descendants<AddPanelGenericItem>(page)
                    .First(i => Dash.Text(i, "AddPanelGenericTitle") == "JALTERO Activate Knee"), "GenericItemGrid").SendTap();
                app.WaitForPage<DashboardPage>();
                Dash.Panel(app, AppResources.DashboardPanelActivateKneeTitle);
                // The device row is stored even without the panel list.
                Assert.Equal(Dev.Knee, Assert.Single(await App.DeviceItemManager.GetItemsAsync()).PhysicalAddress);
            }
        }

        [Fact]
        public void AddPageWithBluetoothOffAsksToEnableAndScansAndDeniedPermissionShowsDialog()
        {
            using (var app = new AppHarness(devicesJson: Dev.Devices(f => f["bluetoothEnabled"] = false)))
            {
                var page = Dash.OpenAddPage(app);
                Alert off = NextAlert();
                Assert.Equal("Bluetooth not enabled", off.Title);
                // OK turns Bluetooth on, and the scan then lists the four items.
                off.Press("OK");
                WaitFor(() => Dev.Listed(page).Length == 4);
                Assert.True(App.Adapter.IsBluetoothEnabled);
            }
            // Counting the dialogs first lets the wait pick only one shown by the second app.
            int shown = Android.App.AlertDialog.Shown.Count;
            using (var app = new AppHarness(devicesJson: Dev.Devices(f => f["permissionsGranted"] = false)))
            {
                var page = Dash.OpenAddPage(app);
                var dialog = WaitFor(() => Android.App.AlertDialog.Shown.Skip(shown).FirstOrDefault());
                Assert.Equal("Permission needed", dialog.Title);
                // No scan runs without the permission, which leaves only Pain Logging.
                Assert.False(App.Adapter.IsScanning);
                Assert.Equal(new[] { "Pain Logging" }, Dev.Listed(page));
            }
        }

        [Fact]
        public async Task ChangeDeviceShowsLiveValuesWritesSettingsReadsHistoryAndDisconnects()
        {
            // A writable command characteristic lets the history clear be seen as 04.
            using (var app = new AppHarness(devicesJson: Dev.Devices(f => Dev.Char(f, UUID.CHANGE_COMMAND)["properties"] = new JArray("read", "write"))))
            {
                var page = await Dev.Open<ChangeDevicePage>(app, DeviceType.ChangeNeck, Dev.Change);
                Assert.Equal(DeviceType.ChangeNeck.ToFriendlyString(), page.Title);
                Dev.WaitText(page, "BatteryStatusLabel", "85%");
                Dev.WaitText(page, "LiveMuscleActivityLevel", "20");   // sqrt(2500) less base noise 10, of 200
                Dev.WaitText(page, "MuscleLoadLabel", "12 sec");
                WaitFor(() => Dev.Stored(UUID.CHANGE_SETTINGS).StartsWith("05"));  // sensor start time sent

                // two alerts stored on the device: read, stored, history cleared, one daily chart
                Dev.WaitStored(UUID.CHANGE_COMMAND, "04");
                // Both alerts come from the history stored in the device file.
                var alerts = Dev.Alerts(2);
                // The first record's time is read as unix time and shown in local time.
                Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).ToLocalTime(), alerts[0].AlertTime);
                Assert.Equal(new[] { 43, 58 }, alerts.Select(a => (int)a.RestTime));
                Assert.Equal(AppConstants.DEVICE_CHANGE_NECK_ALERT_TIME_LIMIT_SEC, alerts[0].AlertLimitSec);
                // Both alerts fall on one day, so there is one daily chart with that date.
                WaitFor(() => Dev.ChartHeaders(page).SequenceEqual(new[] { alerts[0].AlertTime.ToString("dd.MM.yyyy") }));

                Toolbar(page, "Settings").Activate();
                Assert.True(Named<Grid>(page, "SettingsGrid").IsVisible);
                // Index 2 is 10 s: 0x2710 = 10000 ms.
                Named<Picker>(page, "EmgAlertTimeLimitPicker").SelectedIndex = 2;
                Dev.WaitStored(UUID.CHANGE_SETTINGS, "0410270000");   // 10 s in ms
                // Index 3 is 10 percent; the packet is 03 with 0x0384 = 900.
                Named<Picker>(page, "EmgSensitivityLimitPicker").SelectedIndex = 3;
                Dev.WaitStored(UUID.CHANGE_SETTINGS, "0384030000");   // (10 % of 200 + noise 10)^2 = 900
                var editor = Named<Editor>(page, "AlertTimeSecEditor");
                editor.Text = "45";
                Dev.Press(page, "Send");
                Dev.WaitStored(UUID.CHANGE_SETTINGS, "04C8AF0000");
                // Text that is not a number is not sent, so the setting stays 45 s.
                editor.Text = "soon";
                Dev.Press(page, "Send");
                Assert.Equal("04C8AF0000", Dev.Stored(UUID.CHANGE_SETTINGS));

                InfoAndLanguageTests.AssertInfo(page, AppResources.InfoDialogMessageChangeControl);
                await page.Navigation.PopAsync();
                // Popping the page disconnects the device.
                WaitFor(() => App.Adapter.ConnectedDevices.Count == 0);
            }
        }

        [Fact]
        public async Task ActivateKneeWritesHeatTensAndProgramShowsDeviceValuesAndStoresSession()
        {
            using (var app = new AppHarness())
            {
                // A session a month ago gives the only monthly chart before today's session is
                // stored.
                DateTime lastMonth = DateTime.Now.AddMonths(-1);
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem { DevicePhysicalAddress = Dev.Knee, SessionStart = lastMonth, SessionDurationSec = 600 });
                var page = await Dev.Open<ActivateKneeDevicePage>(app, DeviceType.ActivateKnee, Dev.Knee);
                // The device file holds heat 2, TENS 20 and program index 1, and battery shows on
                // the toolbar.
                Dev.WaitText(page, "HeatLevelLabel", "2");
                Dev.WaitText(page, "TensIntensityValueLabel", "20");
                WaitFor(() => Named<Picker>(page, "TensProgramPicker").SelectedIndex == 1);
                WaitFor(() => page.ToolbarItems.Any(t => t.Text == "85%  batt."));
                Assert.Equal(new[] { lastMonth.ToString("MMMM yyyy") }, Dev.ChartHeaders(page));

                // The first "+1" is heat: 2 to 3.
                Dev.Press(page, "+1");
                Dev.WaitStored(UUID.ACTIVATE_KNEE_HEAT, "03");
                // +10 on TENS: 20 to 30 = 0x1E.
                Dev.Press(page, "+10");
                Dev.WaitStored(UUID.ACTIVATE_KNEE_TENS_INTENSITY, "1E");
                // The second "-1" is TENS: 30 to 29 = 0x1D.
                Dev.Press(page, "-1", 1);
                Dev.WaitStored(UUID.ACTIVATE_KNEE_TENS_INTENSITY, "1D");
                // Picker index 5 writes program 05, so on this page index and value are the same.
                Named<Picker>(page, "TensProgramPicker").SelectedIndex = 5;
                Dev.WaitStored(UUID.ACTIVATE_KNEE_TENS_PROGRAM, "05");
                Assert.Equal(("3", "29"), (Dash.Text(page, "HeatLevelLabel"), Dash.Text(page, "TensIntensityValueLabel")));

                InfoAndLanguageTests.AssertInfo(page, AppResources.InfoDialogMessageActivateKneeControl);
                // Popping stores today's session with heat and TENS time, then disconnects.
                await page.Navigation.PopAsync();
                var session = Dev.TodaysSession(Dev.Knee);
                Assert.Equal((int)DeviceType.ActivateKnee, session.DeviceType);
                Assert.True(session.HeatUsageSec > 0 && session.TensUsageSec > 0);
                WaitFor(() => App.Adapter.ConnectedDevices.Count == 0);
            }
        }

        [Fact]
        public async Task RelaxLegsSendsSettingsPacketsConfirmedByEchoAndFollowsTheDevice()
        {
            using (var app = new AppHarness())
            {
                // One past month, so only one chart shows before today's session.
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem { DevicePhysicalAddress = Dev.Legs, SessionStart = DateTime.Now.AddMonths(-1), SessionDurationSec = 600 });
                var page = await Dev.Open<RelaxLegsDevicePage>(app, DeviceType.RelaxLegs, Dev.Legs);
                var massage = Named<Picker>(page, "MassageProgramPicker");
                var program = Named<Picker>(page, "TensProgramPicker");
                // the device holds massage 1, heat 2, TENS 30, program 1
                Dev.WaitText(page, "TensIntensityValueLabel", "30");
                // The massage index equals its value 1; program index 0 stands for program 1.
                Assert.Equal((1, "2", 0), (massage.SelectedIndex, Dash.Text(page, "HeatFootLevelLabel"), program.SelectedIndex));
                Assert.Single(Dev.ChartHeaders(page));

                // packet: changed setting (2 heat, 1 massage, 4 program, 3 intensity), massage, heat, intensity, program
                Dev.Sends(page, () => Dev.Press(page, "+1"), "0201031E01");
                Dev.Sends(page, () => massage.SelectedIndex = 2, "0102031E01");
                // Program index 4 is sent as 05, one above the index.
                Dev.Sends(page, () => program.SelectedIndex = 4, "0402031E05");
                // TENS 30 + 10 = 40 = 0x28.
                Dev.Sends(page, () => Dev.Press(page, "+10"), "0302032805");
                // The device sets massage 3, heat 1, TENS 0x32 = 50 and program 7, and the page
                // follows; program 7 shows as index 6.
                Dev.DeviceSets(UUID.RELAX_LEGS_CONTROL_6, "0003013207");
                Dev.WaitText(page, "TensIntensityValueLabel", "50");
                Assert.Equal((3, "1", 6), (massage.SelectedIndex, Dash.Text(page, "HeatFootLevelLabel"), program.SelectedIndex));
                Dev.Idle(page);
                Dev.Press(page, "-10");
                Dev.Press(page, "-1", 1);   // within 250 ms of the last packet: sent after it
                // 50 - 10 - 1 = 39 = 0x27 with changed code 03; only the last packet is checked.
                Dev.WaitStored(UUID.RELAX_LEGS_CONTROL_6, "0303012707");

                InfoAndLanguageTests.AssertInfo(page, AppResources.InfoDialogMessageRelaxLegsControl);
                await page.Navigation.PopAsync();
                WaitFor(() => App.Adapter.ConnectedDevices.Count == 0);
                var session = Dev.TodaysSession(Dev.Legs);
                Assert.Equal((int)DeviceType.RelaxLegs, session.DeviceType);
                // All three kinds of use ran during the page's session.
                Assert.True(session.MassageUsageSec > 0 && session.HeatUsageSec > 0 && session.TensUsageSec > 0);
            }
        }
    }
}
