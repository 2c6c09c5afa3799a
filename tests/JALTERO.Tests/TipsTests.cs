/*
 * Tests the tips tab against a local mobile apps server filled over HTTP, against a listener that
 * accepts connections but never answers, and against an offline store seeded before start. Headers
 * reads each listed tip's header in display order, and Tips builds the expected "# n Tip n" texts
 * from tip numbers.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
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
        /// <summary>
        /// Posts one tip as JSON to the TipsTestCsvComma table with the ZUMO-API-VERSION header.
        /// Every field but Number is sent as text, including Favourite. EnsureSuccessStatusCode
        /// throws on a failed request, which fails the test.
        /// </summary>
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

        static string[] Tips(params int[] numbers) => numbers.Select(n => "# " + n + " Tip " + n).ToArray();

        /// <summary>
        /// A tip counts as starred only if the filled star is visible and the empty one is hidden.
        /// </summary>
        static bool Starred(TipsItemUi tip) =>
            AppHarness.Named<Image>(tip, "TipsItemStarFilled").IsVisible && !AppHarness.Named<Image>(tip, "TipsItemStarEmpty").IsVisible;

        [Fact]
        public async Task TipsFromBackendAreListedFilteredSortedStarredAndExpanded()
        {
            // Port 0 lets the system choose a free port, and the real address is read from
            // server.Urls.
            var server = await MobileAppsServer.BackendServer.StartAsync("http://127.0.0.1:0");
            try
            {
                string url = server.Urls.First();
                // Favourite is sent in several spellings: "True", "false", "true" and "no".
                await PostTip(url, 12, "Neck", "True");
                await PostTip(url, 5, "Knee", "false");
                await PostTip(url, 9, "LowerBack", "true");
                await PostTip(url, 3, "Knee", "no");
                using (var app = new AppHarness(backendUrl: url))
                {
                    var page = app.WaitForPage<TipsPage>(1);
                    AppHarness.WaitFor(() => Headers(page).Length == 4);
                    // Before any picker is touched, the list keeps the order the tips were posted
                    // in.
                    Assert.Equal(Tips(12, 5, 9, 3), Headers(page));

                    var tips = AppHarness.Descendants<TipsItemUi>(page).ToList();
                    // The short text is shown with a "... " prefix.
                    Assert.Equal("... short 12", tips[0].ShortText.Text);
                    Assert.True(Starred(tips[0]));
                    Assert.False(Starred(tips[1]));

                    Assert.False(tips[0].FullText.IsVisible);
                    // Tapping the frame reveals the full text.
                    AppHarness.Named<Frame>(tips[0], "Frame").SendTap();
                    Assert.True(tips[0].FullText.IsVisible);
                    Assert.Equal("full 12", tips[0].FullText.Text);

                    // Tapping the empty star stars the tip, and tapping the filled star clears it
                    // again.
                    AppHarness.Named<Image>(tips[1], "TipsItemStarEmpty").SendTap();
                    Assert.True(Starred(tips[1]));
                    AppHarness.Named<Image>(tips[1], "TipsItemStarFilled").SendTap();
                    Assert.False(Starred(tips[1]));

                    var filter = AppHarness.Named<Picker>(page, "FilterPicker");
                    Assert.Equal("All", filter.Items[0]);
                    // Index 0 is "All", so a region's index is its enum value plus 1; Knee keeps
                    // tips 5 and 3.
                    filter.SelectedIndex = (int)PainRegion.Knee + 1;
                    Assert.Equal(Tips(5, 3), Headers(page));
                    filter.SelectedIndex = 0;
                    Assert.Equal(Tips(12, 5, 9, 3), Headers(page));

                    var sort = AppHarness.Named<Picker>(page, "SortPicker");
                    // Sort entries 0 and 1 order by number ascending and descending. Entry 2 lists
                    // the Knee tips, then LowerBack, then Neck, and entry 3 lists them in reverse.
                    // Entries 1 and 4 give the same order for this data.
                    var sorted = new[] { Tips(3, 5, 9, 12), Tips(12, 9, 5, 3), Tips(5, 3, 9, 12), Tips(12, 9, 3, 5), Tips(12, 9, 5, 3) };
                    for (int entry = 0; entry < sorted.Length; entry++)
                    {
                        sort.SelectedIndex = entry;
                        Assert.Equal(sorted[entry], Headers(page));
                    }
                    sort.SelectedIndex = 0;
                    // The filter keeps the current sort, so Knee under ascending order gives 3, 5;
                    // clearing it keeps the ascending order rather than posting order.
                    filter.SelectedIndex = (int)PainRegion.Knee + 1;
                    Assert.Equal(Tips(3, 5), Headers(page));
                    filter.SelectedIndex = 0;
                    Assert.Equal(Tips(3, 5, 9, 12), Headers(page));
                }
            }
            finally
            {
                // Stopped in finally so the server is released even when an assertion fails.
                await server.StopAsync();
            }
        }

        // The backend takes the connection and never answers: the pickers change before any tips are loaded
        [Fact]
        public void PickersChangedBeforeTipsLoaded()
        {
            // Port 0 picks a free port, which is read back from LocalEndpoint. Connections are
            // accepted but nothing is read or sent, so loading never completes.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using (var app = new AppHarness(backendUrl: "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port))
                {
                    var page = app.WaitForPage<TipsPage>(1);
                    AppHarness.Named<Picker>(page, "SortPicker").SelectedIndex = 0;
                    AppHarness.Named<Picker>(page, "FilterPicker").SelectedIndex = (int)PainRegion.Knee + 1;
                    // Changing both pickers while nothing is loaded leaves the list empty.
                    Assert.Empty(Headers(page));
                }
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void BackendDownStillListsLocalTips()
        {
            using (var app = new AppHarness(preparePersonal: home =>
            {
                // Seeds newpath.db, the store file the app uses after start, with one tip before
                // the app opens it.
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
                // The header combines "# ", the number and the stored header.
                Assert.Equal("# 7 Stretch", Headers(page)[0]);
                // The syncing indicator has stopped once loading has ended.
                Assert.False(AppHarness.Named<ActivityIndicator>(page, "SyncingTipsIndicator").IsRunning);
            }
        }
    }
}
