using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.Model;
using JALTERO.UiControls;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Xamarin.Forms;
using Xunit;

namespace JALTERO.Tests
{
    public class TipsTests
    {
        static async Task PostTip(string url, int number, string region, string favourite)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Add("ZUMO-API-VERSION", "2.0.0");
                string json = "{\"Number\":" + number + ",\"Header\":\"Tip " + number + "\",\"ShortText\":\"short " + number +
                    "\",\"FullText\":\"full " + number + "\",\"PainRegion\":\"" + region + "\",\"Favourite\":\"" + favourite + "\"}";
                var answer = await http.PostAsync(url + "/tables/TipsTestCsvComma", new StringContent(json, Encoding.UTF8, "application/json"));
                answer.EnsureSuccessStatusCode();
            }
        }

        static string[] Headers(TipsPage page) =>
            AppHarness.Named<StackLayout>(page, "TipsListStackLayout").Children.Cast<TipsItemUi>().Select(t => t.Header.Text).ToArray();

        static bool Starred(TipsItemUi tip) =>
            AppHarness.Named<Image>(tip, "TipsItemStarFilled").IsVisible && !AppHarness.Named<Image>(tip, "TipsItemStarEmpty").IsVisible;

        [Fact]
        public async Task TipsFromBackendAreListedFilteredSortedStarredAndExpanded()
        {
            var server = await MobileAppsServer.BackendServer.StartAsync("http://127.0.0.1:0");
            try
            {
                string url = server.Urls.First();
                await PostTip(url, 1, "Knee", "true");
                await PostTip(url, 2, "Neck", "false");
                await PostTip(url, 3, "Knee", "False");
                using (var app = new AppHarness(backendUrl: url))
                {
                    var page = app.WaitForPage<TipsPage>(1);
                    AppHarness.WaitFor(() => Headers(page).Length == 3);
                    Assert.Equal(new[] { "# 1 Tip 1", "# 2 Tip 2", "# 3 Tip 3" }, Headers(page));

                    var tips = AppHarness.Descendants<TipsItemUi>(page).ToList();
                    Assert.Equal("... short 1", tips[0].ShortText.Text);
                    Assert.True(Starred(tips[0]));
                    Assert.False(Starred(tips[1]));

                    Assert.False(tips[0].FullText.IsVisible);
                    AppHarness.Named<Frame>(tips[0], "Frame").SendTap();
                    Assert.True(tips[0].FullText.IsVisible);
                    Assert.Equal("full 1", tips[0].FullText.Text);

                    AppHarness.Named<Image>(tips[1], "TipsItemStarEmpty").SendTap();
                    Assert.True(Starred(tips[1]));
                    AppHarness.Named<Image>(tips[1], "TipsItemStarFilled").SendTap();
                    Assert.False(Starred(tips[1]));

                    var filter = AppHarness.Named<Picker>(page, "FilterPicker");
                    Assert.Equal("All", filter.Items[0]);
                    filter.SelectedIndex = (int)PainRegion.Knee + 1;
                    Assert.Equal(new[] { "# 1 Tip 1", "# 3 Tip 3" }, Headers(page));
                    filter.SelectedIndex = 0;
                    Assert.Equal(3, Headers(page).Length);

                    var sort = AppHarness.Named<Picker>(page, "SortPicker");
                    Assert.Equal(5, sort.Items.Count);
                    sort.SelectedIndex = 1;
                    Assert.Equal(new[] { "# 3 Tip 3", "# 2 Tip 2", "# 1 Tip 1" }, Headers(page));
                    sort.SelectedIndex = 0;
                    Assert.Equal("# 1 Tip 1", Headers(page)[0]);
                }
            }
            finally
            {
                await server.StopAsync();
            }
        }

        [Fact]
        public void BackendDownStillListsLocalTips()
        {
            using (var app = new AppHarness(preparePersonal: home =>
            {
                var store = new MobileServiceSQLiteStore(Path.Combine(home, "newpath.db"));
                store.DefineTable<TipsTestCsvComma>();
                var client = new MobileServiceClient("http://127.0.0.1:9");
                client.SyncContext.InitializeAsync(store).Wait();
                client.GetSyncTable<TipsTestCsvComma>().InsertAsync(new TipsTestCsvComma
                {
                    Number = 7, Header = "Stretch", ShortText = "s", FullText = "f", PainRegion = "Neck", Favourite = "false"
                }).Wait();
            }))
            {
                var page = app.WaitForPage<TipsPage>(1);
                AppHarness.WaitFor(() => Headers(page).Length == 1);
                Assert.Equal("# 7 Stretch", Headers(page)[0]);
                Assert.False(AppHarness.Named<ActivityIndicator>(page, "SyncingTipsIndicator").IsRunning);
            }
        }
    }
}
