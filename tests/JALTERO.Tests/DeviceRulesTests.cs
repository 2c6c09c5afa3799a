/*
 * Runs xUnit tests against the app in an AppHarness whose Bluetooth devices come from a JSON
 * device file that each test edits through Dev.Devices before the app starts. Each test stores a
 * device and its panel, opens the control page with Dev.Open, then drives either the page or the
 * device side. It checks the result in three places: characteristic values read back as hex, rows
 * in the database managers, or label texts. The cases cover decoding of Change history records,
 * monthly use charts, session timing across tab switches, live value decoding, settings after a
 * reconnect, Relax Legs resends and the limits of the plus and minus buttons.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.Model;
using JALTERO.UiControls;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;
using static JALTERO.Tests.AppHarness;
using UUID = JALTERO.Bluetooth.BluetoothDefinedUUID.Characteristic;

namespace JALTERO.Tests
{
    public class DeviceRulesTests
    {
        // One history record: time stamp (4 bytes), active ticks (2 bytes), 2 spare; little endian.
        static byte[] Record(long time, int ticks) =>
            BitConverter.GetBytes((uint)time).Concat(BitConverter.GetBytes((ushort)ticks)).Concat(new byte[2]).ToArray();

        // Ring buffer of two 512-byte attributes; the metadata names the attribute the records start in and
        // the one they end in, the start offset and the end offset.
        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 0)]
        [InlineData(1, 1)]
        public async Task ChangeHistoryRecordsAreJoinedAcrossAttributesAndTimeStampsPlaced(int first, int last)
        {
            byte[][] att = { new byte[512], new byte[512] };
            // With first != last the first record fills the last 8 bytes of one attribute (start
            // 504) and the second the first 8 bytes of the other (end 8), so decoding must join
            // both attributes. With first == last both records lie in one attribute, at 8 and 16,
            // and end is 24.
            int start = first == last ? 8 : 504, end = first == last ? 24 : 8;
            // Time 100 is below AppConstants.TIME_LIMIT_UNIX_TIME, so it is taken as seconds since
            // the sensor started; the later record uses exactly the limit, so it is read as unix
            // time.
            Record(100, 45).CopyTo(att[first], start);
            Record(AppConstants.TIME_LIMIT_UNIX_TIME, 60).CopyTo(att[last], end - 8);
            // Byte 2 is the first attribute, bytes 4-5 the start offset little endian, byte 6 the
            // last attribute and byte 8 the end offset. For (0, 1), start 504 = 0x01F8 gives F8
            // 01, so meta is 00 00 00 00 F8 01 01 00 08 00.
            byte[] meta = { 0, 0, (byte)first, 0, (byte)start, (byte)(start >> 8), (byte)last, 0, (byte)end, 0 };
            string devices = Dev.Devices(f =>
            {
                // Convert.ToHexString writes uppercase hex with no separators, the same form
                // Dev.Stored returns.
                Dev.Char(f, UUID.CHANGE_HISTORY_META)["value"] = Convert.ToHexString(meta);
                Dev.Char(f, UUID.CHANGE_HISTORY_ATT0)["value"] = Convert.ToHexString(att[0]);
                Dev.Char(f, UUID.CHANGE_HISTORY_ATT1)["value"] = Convert.ToHexString(att[1]);
            });
            using (var app = new AppHarness(devicesJson: devices))
            {
                // Opened as ChangeArm, so the stored alert limit is the arm's; the Change test in
                // DeviceTests checks the neck's.
                await Dev.Open<ChangeDevicePage>(app, DeviceType.ChangeArm, Dev.Change);
                // Alerts sorts by time, so alerts[0] is the record at the limit and alerts[1] is
                // the one placed relative to the sensor start.
                var alerts = Dev.Alerts(2);
                // from the limit on: unix time; below: seconds after the sensor started (1 s before it was read)
                Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(AppConstants.TIME_LIMIT_UNIX_TIME).LocalDateTime, alerts[0].AlertTime);
                // The relative record is 100 s after a sensor start set around when the page read
                // it, so it lands up to 100 s from now; the lower bound of 89 leaves room for the
                // time the test itself takes.
                Assert.InRange((alerts[1].AlertTime - DateTime.Now).TotalSeconds, 89, 100);
                // Rest times 58 and 43 belong to the records with 60 and 45 active ticks; in this
                // data each is two less than its ticks.
                Assert.Equal(new[] { 58, 43 }, alerts.Select(a => (int)a.RestTime));
                Assert.Equal(AppConstants.DEVICE_CHANGE_ARM_ALERT_TIME_LIMIT_SEC, alerts[0].AlertLimitSec);
            }
        }

        // Metadata naming records past what the device's attribute holds, or none: nothing decoded, so the device's
        // history is not cleared, and the busy indicator ends with no history to show.
        [Theory]
        [InlineData("00000000000000002000")]
        [InlineData("00000000000000000000")]
        public async Task ChangeHistoryNotDecodedStaysOnTheDevice(string meta)
        {
            string devices = Dev.Devices(f =>
            {
                // In the first case bytes 8-9 are 20 00, an end offset of 32 with start 0 in
                // attribute 0. In the all-zero case start and end are both 0, an empty range.
                Dev.Char(f, UUID.CHANGE_HISTORY_META)["value"] = meta;
                // Making the command characteristic writable lets a clear command change its
                // value, so an unchanged value shows none was sent.
                Dev.Char(f, UUID.CHANGE_COMMAND)["properties"] = new JArray("read", "write");
            });
            using (var app = new AppHarness(devicesJson: devices))
            {
                var page = await Dev.Open<ChangeDevicePage>(app, DeviceType.ChangeNeck, Dev.Change);
                // Waits until the metadata is read, the history flag is off and the page is no
                // longer busy, so the asserts see the final state and not one taken mid-read.
                WaitFor(() => Dev.Field<byte[]>(page, "dataMeta") != null && !Dev.Field<bool>(page, "readingHistory") && !page.IsBusy);
                // Still 00, so no clear command reached the device; after a cleared history the
                // command reads 04 in the Change test in DeviceTests.
                Assert.Equal("00", Dev.Stored(UUID.CHANGE_COMMAND));
                // Nothing was decoded, so no alert is stored for the Change address.
                Assert.Empty(await App.AlertItemManager.GetItemsAsync(Dev.Change));
            }
        }

        /// <summary>
        /// Relax Legs has its own page class, and every other type passed here opens
        /// ActivateKneeDevicePage; the cast gives both branches the type Page.
        /// </summary>
        static async Task<Page> OpenUsePage(AppHarness app, DeviceType type, string address) => type == DeviceType.RelaxLegs
            ? await Dev.Open<RelaxLegsDevicePage>(app, type, address) : (Page)await Dev.Open<ActivateKneeDevicePage>(app, type, address);

        // Each month's use chart totals its own sessions.
        [Theory]
        [InlineData(DeviceType.ActivateKnee, Dev.Knee)]
        [InlineData(DeviceType.RelaxLegs, Dev.Legs)]
        public async Task MonthlyUseChartsTotalTheirOwnMonth(DeviceType type, string address)
        {
            using (var app = new AppHarness())
            {
                // One session a month ago and one two months ago, so each month gets its own
                // chart.
                DateTime last = DateTime.Now.AddMonths(-1), before = DateTime.Now.AddMonths(-2);
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem { DevicePhysicalAddress = address, SessionStart = last, SessionDurationSec = 600 });
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem { DevicePhysicalAddress = address, SessionStart = before, SessionDurationSec = 1200 });
                var page = await OpenUsePage(app, type, address);
                // Each chart's header and right-hand statistic are joined and sorted; the pattern
                // yields the array only when exactly two charts are shown, and null otherwise.
                var totals = WaitFor(() => Descendants<BarChartItemUi>(page).Select(c => Dash.Text(c, "HeaderLabel") + " " + Dash.Text(c, "StatisticRightLabel"))
                    .OrderBy(t => t).ToArray() is var t && t.Length == 2 ? t : null);
                // 600 s shows as 0:10:00 and 1200 s as 0:20:00; both sides are sorted, so the
                // order of the charts on the page does not matter.
                Assert.Equal(new[] { last.ToString("MMMM yyyy") + " 0:10:00", before.ToString("MMMM yyyy") + " 0:20:00" }.OrderBy(t => t), totals);
            }
        }

        // Leaving for another tab stores the session; the one after coming back starts when the device connects
        // again and counts only its own heat time.
        [Theory]
        [InlineData(DeviceType.ActivateKnee, Dev.Knee)]
        [InlineData(DeviceType.RelaxLegs, Dev.Legs)]
        public async Task SessionAfterComingBackStartsWhenTheDeviceConnectsAgain(DeviceType type, string address)
        {
            using (var app = new AppHarness())
            {
                var page = await OpenUsePage(app, type, address);
                // A visible Bluetooth icon is taken as the device being connected.
                Func<bool> connected = () => Named<Image>(page, "BluetoothIconImage").IsVisible;
                WaitFor(connected);
                // Gives the first session 1.5 s of connection, so its heat time is above zero.
                Thread.Sleep(1500);
                // Switching to the second tab ends the session: the wait below needs it stored and
                // the device disconnected.
                app.Tabs.CurrentPage = app.Tabs.Children[1];
                WaitFor(() => App.DeviceUseManager.GetItemsForDeviceAsync(address).Result.Count == 1 && App.Adapter.ConnectedDevices.Count == 0);
                // Taken before returning to the tab, so a session that starts when the device
                // connects again must start at or after it.
                DateTime back = DateTime.Now;
                app.Tabs.CurrentPage = app.Tabs.Children[0];
                WaitFor(connected);
                // Leaving the page stores the second session.
                await page.Navigation.PopAsync();
                // Sorting by start puts the session from before the tab switch first.
                var sessions = WaitFor(() => App.DeviceUseManager.GetItemsForDeviceAsync(address).Result.OrderBy(s => s.SessionStart).ToArray() is var l && l.Length == 2 ? l : null);
                Assert.True(sessions[0].HeatUsageSec > 0);
                // Under one second of heat: the second session does not carry over the first one's
                // heat time.
                Assert.True(sessions[1].SessionStart >= back && sessions[1].HeatUsageSec < 1);
            }
        }

        // Stream: sqrt of bytes 6..9 less the base noise, of the live bar's maximum; activity: bytes 5..6 while
        // byte 0 says active; battery: byte 0.
        [Theory]
        [InlineData("0000E803000019000000", "00000000000C00", "07", "0", "0 sec", "7%")]
        [InlineData("0000E803000000000100", "01000000000001", "64", "123", "256 sec", "100%")]
        public async Task ChangeLiveValuesAreDecoded(string stream, string activity, string battery, string percent, string load, string shown)
        {
            string devices = Dev.Devices(f =>
            {
                // Bytes 6-9 little endian: 19 00 00 00 = 25, and sqrt 5 less noise 10 is below
                // zero, so it shows 0. In the second case 00 00 01 00 = 65536, sqrt 256 less 10 =
                // 246, and 246 of 200 is 123.
                Dev.Char(f, UUID.CHANGE_STREAM)["value"] = stream;
                // First case: byte 0 is 00, so 0x000C = 12 in bytes 5-6 is not counted and 0 sec
                // shows. Second case: byte 0 is 01 and bytes 5-6 are 00 01, little endian 0x0100 =
                // 256 sec.
                Dev.Char(f, UUID.CHANGE_ACTIVITY_UPDATE)["value"] = activity;
                // 07 shows as 7% and 0x64 as 100%.
                Dev.Char(f, UUID.BATTERY_LEVEL)["value"] = battery;
            });
            using (var app = new AppHarness(devicesJson: devices))
            {
                var page = await Dev.Open<ChangeDevicePage>(app, DeviceType.ChangeNeck, Dev.Change);
                Dev.WaitText(page, "LiveMuscleActivityLevel", percent);
                Dev.WaitText(page, "MuscleLoadLabel", load);
                Dev.WaitText(page, "BatteryStatusLabel", shown);
            }
        }

        // The link drops and the page connects again: the first settings and the user's go to the new connection.
        // (The stream does not notify here, so no time tick shares the settings characteristic.)
        [Fact]
        public async Task ChangeSettingsReachTheDeviceAfterItReconnects()
        {
            // A read-only stream sends no notifications.
            using (var app = new AppHarness(devicesJson: Dev.Devices(f => Dev.Char(f, UUID.CHANGE_STREAM)["properties"] = new JArray("read"))))
            {
                var page = await Dev.Open<ChangeDevicePage>(app, DeviceType.ChangeNeck, Dev.Change);
                // Packet 04 followed by 30 75 00 00, little endian 0x7530 = 30000 ms.
                Dev.WaitStored(UUID.CHANGE_SETTINGS, "0430750000");   // 30 s in ms
                Named<Xamarin.Forms.Editor>(page, "AlertTimeSecEditor").Text = "45";
                Dev.Press(page, "Send");
                // C8 AF 00 00 is 0xAFC8 = 45000 ms, the 45 s entered.
                Dev.WaitStored(UUID.CHANGE_SETTINGS, "04C8AF0000");
                var first = App.Adapter.ConnectedDevices.Single();
                // Drops the link from the adapter side; the wait below needs a connected device
                // other than the first, that is, a new connection.
                App.Adapter.DisconnectDevice(first);
                WaitFor(() => App.Adapter.ConnectedDevices.Any(d => d != first));
                // The new connection gets the first settings (30 s) again, not the 45 s sent last.
                Dev.WaitStored(UUID.CHANGE_SETTINGS, "0430750000");
                // The editor still holds 45, so Send writes 45 s to the new connection.
                Dev.Press(page, "Send");
                Dev.WaitStored(UUID.CHANGE_SETTINGS, "04C8AF0000");
            }
        }

        // No echo: the packet stays unconfirmed; a differing report then gets the page's settings sent again
        // and holds the controls until the device reports them back.
        [Fact]
        public async Task RelaxLegsResendsUnconfirmedSettingsWhenTheDeviceReportsOthers()
        {
            // With the control characteristic only readable and writable, the page's writes are
            // not echoed back.
            using (var app = new AppHarness(devicesJson: Dev.Devices(f => Dev.Char(f, UUID.RELAX_LEGS_CONTROL_6)["properties"] = new JArray("read", "write"))))
            {
                var page = await Dev.Open<RelaxLegsDevicePage>(app, DeviceType.RelaxLegs, Dev.Legs);
                // The page's first packet is changed code 01, massage 1, heat 2, TENS 0x1E = 30,
                // program 1; the wait also needs the page to mark it confirmed.
                WaitFor(() => Dev.Stored(UUID.RELAX_LEGS_CONTROL_6) == "0101021E01" && Dev.Field<bool>(page, "dataSendConfirmed"));
                Dev.Idle(page);
                // The second "+1" button is TENS; with no echo its packet stays unconfirmed.
                Dev.Press(page, "+1", 1);
                WaitFor(() => !Dev.Field<bool>(page, "writingData"));
                Assert.False(Dev.Field<bool>(page, "dataSendConfirmed"));

                // Acts as the device's own controls: changed code 00, massage 3, heat 1, TENS 0x14
                // = 20, program 1.
                Dev.DeviceSets(UUID.RELAX_LEGS_CONTROL_6, "0003011401");
                // This read reaches the app as a report, which starts the handling of a differing
                // report.
                Dev.Stored(UUID.RELAX_LEGS_CONTROL_6);   // reported: massage 3, heat 1, TENS 20
                Assert.True(Dev.Field<bool>(page, "waitForUpdatedData"));
                // This heat press comes while the page waits for updated data, so it is not
                // applied.
                Dev.Press(page, "+1");   // heat: held
                // The page's values are resent, not the report's: changed code 03, massage 1, heat
                // still 2, TENS 0x1F = 31, program 1.
                Dev.WaitStored(UUID.RELAX_LEGS_CONTROL_6, "0301021F01");
                Assert.False(Dev.Field<bool>(page, "waitForUpdatedData"));
                Assert.Equal(("2", "31"), (Dash.Text(page, "HeatFootLevelLabel"), Dash.Text(page, "TensIntensityValueLabel")));
            }
        }

        // Activate Knee: heat 0..3, TENS 0..50 (255 from the device: no value); Relax Legs: heat 0..3, TENS
        // 0..99, nothing sent beyond a limit.
        [Fact]
        public async Task PlusMinusButtonsStopAtTheirLimits()
        {
            using (var app = new AppHarness(devicesJson: Dev.Devices(f =>
            {
                // The knee starts at its maxima: heat 3 and TENS 0x32 = 50.
                Dev.Char(f, UUID.ACTIVATE_KNEE_HEAT)["value"] = "03";
                Dev.Char(f, UUID.ACTIVATE_KNEE_TENS_INTENSITY)["value"] = "32";
            })))
            {
                var page = await Dev.Open<ActivateKneeDevicePage>(app, DeviceType.ActivateKnee, Dev.Knee);
                Dev.WaitText(page, "TensIntensityValueLabel", "50");
                Dev.Press(page, "+1");
                Dev.Press(page, "+10");
                // Neither press wrote anything; both values are still at their limits.
                Assert.Equal(("03", "32"), (Dev.Stored(UUID.ACTIVATE_KNEE_HEAT), Dev.Stored(UUID.ACTIVATE_KNEE_TENS_INTENSITY)));
                Dev.DeviceSets(UUID.ACTIVATE_KNEE_HEAT, "FF");
                Assert.Equal("FF", Dev.Stored(UUID.ACTIVATE_KNEE_HEAT));
                // A heat of 255 from the device leaves the label at its last value, 3.
                Assert.Equal("3", Dash.Text(page, "HeatLevelLabel"));
                Dev.DeviceSets(UUID.ACTIVATE_KNEE_HEAT, "00");
                Dev.DeviceSets(UUID.ACTIVATE_KNEE_TENS_INTENSITY, "05");
                Dev.WaitText(page, "TensIntensityValueLabel", "5");
                // From heat 0 and TENS 5, -1 sends nothing and -10 stops at 0 rather than going
                // below.
                Dev.Press(page, "-1");
                Dev.Press(page, "-10");
                Assert.Equal(("00", "00"), (Dev.Stored(UUID.ACTIVATE_KNEE_HEAT), Dev.Stored(UUID.ACTIVATE_KNEE_TENS_INTENSITY)));
            }
            // Relax Legs starts with heat 3 and TENS 0x63 = 99, both at their maxima.
            using (var app = new AppHarness(devicesJson: Dev.Devices(f => Dev.Char(f, UUID.RELAX_LEGS_CONTROL_6)["value"] = "0000036301")))
            {
                var page = await Dev.Open<RelaxLegsDevicePage>(app, DeviceType.RelaxLegs, Dev.Legs);
                // The page's first packet: code 01, massage 0, heat 3, TENS 99, program 1.
                Dev.WaitStored(UUID.RELAX_LEGS_CONTROL_6, "0100036301");
                Dev.Idle(page);
                Dev.Press(page, "+1");
                Dev.Press(page, "+10");
                // +1 on heat 3 and +10 on TENS 99 send no packet.
                Assert.Equal("0100036301", Dev.Stored(UUID.RELAX_LEGS_CONTROL_6));
                Dev.DeviceSets(UUID.RELAX_LEGS_CONTROL_6, "0000000501");
                Dev.WaitText(page, "TensIntensityValueLabel", "5");
                Dev.Press(page, "-1");
                // -1 on heat 0 sends nothing.
                Assert.Equal("0000000501", Dev.Stored(UUID.RELAX_LEGS_CONTROL_6));
                // -10 on TENS 5 sends TENS 0 with changed code 03.
                Dev.Sends(page, () => Dev.Press(page, "-10"), "0300000001");
                // TENS minus at 0 sends nothing more.
                Dev.Press(page, "-1", 1);
                Assert.Equal("0300000001", Dev.Stored(UUID.RELAX_LEGS_CONTROL_6));
            }
        }
    }
}
