using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JALTERO.Business;
using JALTERO.Dashboard;
using JALTERO.Dashboard.AddPanel;
using JALTERO.Model;
using JALTERO.Resx;
using Xamarin.Forms;
using Xunit;

namespace JALTERO.Tests
{
    // Helpers for the dashboard, pain and info tests.
    static class Dash
    {
        // Saves rows through the managers of a first run, then starts the app on that store (rows saved before start).
        public static AppHarness StartWithRows(Func<Task> save)
        {
            string store;
            using (var first = new AppHarness())
            {
                save().Wait();
                store = Path.Combine(first.Personal, "newpath.db");
            }
            return new AppHarness(preparePersonal: p => File.Copy(store, Path.Combine(p, "newpath.db")));
        }

        public static Task SavePanel(DashboardPanelType type, PainRegion region = PainRegion.Other, string address = null) =>
            App.PanelItemManager.SaveItemAsync(new PanelSyncItem
            {
                DashboardPanelCode = (int)type, PainRegionCode = (int)region, DevicePhysicalAddress = address,
                DeviceTypeCode = (int)type
            });

        public static Task SavePain(PainRegion region, int intensity, DateTime when) =>
            App.PainItemManager.SaveItemAsync(new PainSyncItem { RegionCode = (int)region, Intensity = intensity, LoggedDate = when });

        public static DashboardItemGeneric[] Panels(AppHarness app) =>
            AppHarness.Descendants<DashboardItemGeneric>(app.Top(0)).ToArray();

        public static DashboardItemGeneric Panel(AppHarness app, string title) =>
            AppHarness.WaitFor(() => Panels(app).FirstOrDefault(p => Text(p, "TitleLabel") == title));

        public static string Text(Element root, string name) => AppHarness.Named<Label>(root, name).Text;

        public static string PainTitle(PainRegion region) =>
            AppResources.DashboardPanelPainLoggingTitle + ": " + region.ToFriendlyString();

        // Dashboard -> ADD PANEL -> the add page (it starts scanning 250 ms later).
        public static AddPanelPage OpenAddPage(AppHarness app)
        {
            AppHarness.Named<Button>(app.WaitForPage<DashboardPage>(), "AddPanelButton").SendClicked();
            return app.WaitForPage<AddPanelPage>();
        }

        // ... -> the add page scanning -> tap "Pain Logging" -> the first pain page, its list of pain panels loaded.
        public static FirstPainLoggingPage OpenFirstPain(AppHarness app, int existingPanels = 0, AddPanelPage addPage = null)
        {
            addPage = addPage ?? OpenAddPage(app);
            AppHarness.WaitFor(() => AppHarness.Named<Label>(addPage, "ScanningLabel").IsVisible);
            AppHarness.Descendants<AddPanelGenericItem>(addPage)
                .First(i => Text(i, "AddPanelGenericTitle") == "Pain Logging").SendTap();
            var page = app.WaitForPage<FirstPainLoggingPage>();
            var field = typeof(FirstPainLoggingPage).GetField("existingPanels", BindingFlags.NonPublic | BindingFlags.Instance);
            AppHarness.WaitFor(() => ((IList)field.GetValue(page)).Count == existingPanels);
            return page;
        }
    }

    public class DashboardTests
    {
        [Fact]
        public async Task DashboardShowsOnePanelPerRowWithItsDataAndRefreshesOnSaves()
        {
            DateTime now = DateTime.Now;
            using (var app = Dash.StartWithRows(async () =>
            {
                await Dash.SavePain(PainRegion.Knee, 3, now);
                await Dash.SavePain(PainRegion.Knee, 5, now);
                await Dash.SavePain(PainRegion.Knee, 4, now.AddDays(-3));
                await Dash.SavePain(PainRegion.Knee, 4, now.AddDays(-10));
                await Dash.SavePain(PainRegion.Hip, 4, now);
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem
                    { DevicePhysicalAddress = "AA:BB:CC:DD:EE:02", SessionStart = now, SessionDurationSec = 1200 });
                await App.AlertItemManager.SaveItemAsync(new MuscleActivityAlert { DevicePhysicalAddress = "AA:BB:CC:DD:EE:01", AlertTime = now });
                await App.AlertItemManager.SaveItemAsync(new MuscleActivityAlert { DevicePhysicalAddress = "AA:BB:CC:DD:EE:01", AlertTime = now.AddDays(-1) });
                await Dash.SavePanel(DashboardPanelType.PainLogging, PainRegion.Knee);
                await Dash.SavePanel(DashboardPanelType.ActivateKnee, address: "AA:BB:CC:DD:EE:02");
                await Dash.SavePanel(DashboardPanelType.ChangeNeck, address: "AA:BB:CC:DD:EE:01");
            }))
            {
                var pain = Dash.Panel(app, Dash.PainTitle(PainRegion.Knee));
                var knee = Dash.Panel(app, AppResources.DashboardPanelActivateKneeTitle);
                var change = Dash.Panel(app, AppResources.DashboardPanelChangeNeckTitle);
                Assert.Equal(3, Dash.Panels(app).Length);
                AppHarness.WaitFor(() => Dash.Text(pain, "ValueLabel") == "3");   // Knee events of the last 7 days
                AppHarness.WaitFor(() => Dash.Text(knee, "ValueLabel") == "20");  // minutes of use today
                AppHarness.WaitFor(() => Dash.Text(change, "ValueLabel") == "1"); // alerts today
                Assert.Equal(7, AppHarness.Descendants<BoxView>(pain).Count());

                await Dash.SavePain(PainRegion.Knee, 6, DateTime.Now);
                AppHarness.WaitFor(() => Dash.Text(pain, "ValueLabel") == "4");

                await Dash.SavePanel(DashboardPanelType.PainLogging, PainRegion.Hip);
                AppHarness.WaitFor(() => Dash.Text(Dash.Panel(app, Dash.PainTitle(PainRegion.Hip)), "ValueLabel") == "1");
                Assert.Equal(4, Dash.Panels(app).Length);
            }
        }

        // A panel change arrives while the dashboard refreshes its pain panels
        [Fact]
        public async Task PanelSavedWhilePainPanelsRefreshIsShown()
        {
            using (var app = Dash.StartWithRows(() => Dash.SavePanel(DashboardPanelType.PainLogging, PainRegion.Knee)))
            {
                var knee = Dash.Panel(app, Dash.PainTitle(PainRegion.Knee));
                AppHarness.WaitFor(() => Dash.Text(knee, "ValueLabel") == "0");
                bool saved = false;
                AppHarness.Named<Label>(knee, "ValueLabel").PropertyChanged += (s, e) =>
                {
                    if (saved) return;
                    saved = true;
                    Dash.SavePanel(DashboardPanelType.PainLogging, PainRegion.Hip).Wait();
                };
                await Dash.SavePain(PainRegion.Knee, 5, DateTime.Now);
                Assert.True(saved);
                Assert.Equal("1", Dash.Text(knee, "ValueLabel"));
                Dash.Panel(app, Dash.PainTitle(PainRegion.Hip));
            }
        }

        [Fact]
        public async Task AddPainPanelStoresPanelAndPainAndShowsIt()
        {
            using (var app = new AppHarness())
            {
                var page = Dash.OpenFirstPain(app);
                AppHarness.Named<Picker>(page, "SelectPainRegionPicker").SelectedIndex = (int)PainRegion.Knee;
                AppHarness.Named<Slider>(page, "PainIntensitySlider").Value = 6.8;
                AppHarness.Named<Button>(page, "SavePainItemButton").SendClicked();

                var panel = Dash.Panel(app, Dash.PainTitle(PainRegion.Knee));
                Assert.IsType<DashboardPage>(app.Top(0));
                var stored = Assert.Single(await App.PanelItemManager.GetItemsAsync());
                Assert.Equal((int)DashboardPanelType.PainLogging, stored.DashboardPanelCode);
                Assert.Equal((int)PainRegion.Knee, stored.PainRegionCode);
                var item = Assert.Single(await App.PainItemManager.GetItemsAsync());
                Assert.Equal((int)PainRegion.Knee, item.RegionCode);
                Assert.Equal(7, item.Intensity);
                AppHarness.WaitFor(() => Dash.Text(panel, "ValueLabel") == "1");
            }
        }

        [Fact]
        public async Task FirstPainPageBranches()
        {
            using (var app = Dash.StartWithRows(() => Dash.SavePanel(DashboardPanelType.PainLogging, PainRegion.Knee)))
            {
                Dash.Panel(app, Dash.PainTitle(PainRegion.Knee));
                var page = Dash.OpenFirstPain(app, existingPanels: 1);

                AppHarness.Named<Grid>(page, "PainIntensityGrid").SendTap();
                var alert = AppHarness.NextAlert();
                Assert.Equal(AppResources.FirstPainLoggingPageAlertUseSliderMessage, alert.Message);
                alert.Answer(false);

                AppHarness.Named<Button>(page, "SavePainItemButton").SendClicked();
                alert = AppHarness.NextAlert();
                Assert.Equal(AppResources.FirstPainLoggingPageAlertMissingPainRegionMessage, alert.Message);
                alert.Answer(false);
                Assert.Empty(await App.PainItemManager.GetItemsAsync());
                Assert.Same(page, app.Top(0));

                // A region that already has a panel: only the pain item is stored
                AppHarness.Named<Picker>(page, "SelectPainRegionPicker").SelectedIndex = (int)PainRegion.Knee;
                AppHarness.Named<Button>(page, "SavePainItemButton").SendClicked();
                app.WaitForPage<DashboardPage>();
                AppHarness.WaitFor(() => App.PainItemManager.GetItemsAsync().Result.Count == 1);
                Assert.Single(await App.PanelItemManager.GetItemsAsync());
                Assert.Single(Dash.Panels(app));

                // Cancel: back to the dashboard, nothing stored
                page = Dash.OpenFirstPain(app, existingPanels: 1);
                AppHarness.Named<Picker>(page, "SelectPainRegionPicker").SelectedIndex = (int)PainRegion.Hip;
                AppHarness.Named<Button>(page, "CancelPainItemButton").SendClicked();
                app.WaitForPage<DashboardPage>();
                Assert.Single(await App.PainItemManager.GetItemsAsync());
                Assert.Single(await App.PanelItemManager.GetItemsAsync());
            }
        }
    }
}
