/*
 * Tests app start. Before the app starts, an old panels.db store is seeded through an offline sync
 * table with one knee pain-logging panel. After start, newpath.db exists and panels.db is gone,
 * the item managers exist, and the three tabs are dashboard, tips and account. The knee panel is
 * then read back through the panel manager.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.Dashboard;
using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Xamarin.Forms;
using Xunit;

namespace JALTERO.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task StartBuildsStoreManagersAndTabsAndMovesOldPanels()
        {
            using (var app = new AppHarness(preparePersonal: home =>
            {
                var oldStore = new MobileServiceSQLiteStore(Path.Combine(home, "panels.db"));
                oldStore.DefineTable<PanelSyncItem>();
                // The client only hosts the local sync context, and InsertAsync on the sync table
                // writes to the SQLite store.
                var client = new MobileServiceClient("http://127.0.0.1:9");
                client.SyncContext.InitializeAsync(oldStore).Wait();
                client.GetSyncTable<PanelSyncItem>().InsertAsync(new PanelSyncItem
                {
                    DashboardPanelCode = (int)DashboardPanelType.PainLogging,
                    PainRegionCode = (int)PainRegion.Knee
                }).Wait();
            }))
            {
                Assert.True(File.Exists(Path.Combine(app.Personal, "newpath.db")));
                Assert.False(File.Exists(Path.Combine(app.Personal, "panels.db")));
                Assert.NotNull(App.PainItemManager);
                Assert.NotNull(App.DeviceUseManager);
                Assert.Equal(3, app.Tabs.Children.Count);
                Assert.IsType<DashboardPage>(app.Top(0));
                Assert.IsType<TipsPage>(app.Top(1));
                Assert.IsType<AccountPage>(app.Top(2));
                var panels = await App.PanelItemManager.GetItemsAsync();
                // Assert.Single requires exactly one panel and returns it for the region check.
                Assert.Equal((int)PainRegion.Knee, Assert.Single(panels).PainRegionCode);
            }
        }
    }
}
