using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.Model;
using JALTERO.ServiceAccess;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace JALTERO.Tests
{
    public class AccountSyncTests
    {
        static HttpClient Http()
        {
            var http = new HttpClient();
            http.DefaultRequestHeaders.Add("ZUMO-API-VERSION", "2.0.0");
            return http;
        }

        static async Task<JToken> Send(HttpMethod method, string url, string json = null, string ifMatch = null)
        {
            using (var http = Http())
            {
                var request = new HttpRequestMessage(method, url);
                if (json != null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                if (ifMatch != null)
                    request.Headers.TryAddWithoutValidation("If-Match", "\"" + ifMatch + "\"");
                var answer = await http.SendAsync(request);
                answer.EnsureSuccessStatusCode();
                return JToken.Parse(await answer.Content.ReadAsStringAsync());
            }
        }

        // The server's rows of a table that belong to a user.
        static JArray ServerRows(string url, string table, string userToken) =>
            (JArray)Send(HttpMethod.Get, url + "/tables/" + table + "?$filter=" + Uri.EscapeDataString("UserToken eq '" + userToken + "'")).Result;

        // Runs a test with a backend and the sign-in account set, leaving no signed-in state behind.
        static async Task WithBackend(string account, Func<string, Task> test)
        {
            var server = await MobileAppsServer.BackendServer.StartAsync("http://127.0.0.1:0");
            Environment.SetEnvironmentVariable("JALTERO_SIGNIN_USER", account);
            try
            {
                await test(server.Urls.First());
            }
            finally
            {
                if (App.AuthenticationProvider != null)
                    await App.AuthenticationProvider.LogoutAsync();
                Environment.SetEnvironmentVariable("JALTERO_SIGNIN_USER", null);
                JALTERO.Authentication.AuthenticationProvider.ActiveDirectoryB2CAuthenticationClient.UserTokenCache.Clear(AppConstants.ApplicationID);
                await server.StopAsync();
            }
        }

        // Logs pain on the Knee panel's page as a person would, then goes back to the dashboard.
        static PainSyncItem LogKneePain(AppHarness app, int intensity)
        {
            Dash.Panel(app, Dash.PainTitle(PainRegion.Knee)).frame.SendTap();
            var page = app.WaitForPage<PainPage>();
            AppHarness.Toolbar(page, "+").Activate();
            AppHarness.Descendants<Slider>(page).Single().Value = intensity;
            AppHarness.Descendants<Button>(page).First(b => b.Text == "save").SendClicked();
            var item = AppHarness.WaitFor(() => App.PainItemManager.GetItemsAsync().Result.FirstOrDefault(p => p.Intensity == intensity));
            page.Navigation.PopAsync().Wait();
            return item;
        }

        [Fact]
        public Task LoginSyncsTheUsersRowsWhileSignedInAndAtTheNextStartAndLogoutSignsOut() => WithBackend("alice", async url =>
        {
            await Send(HttpMethod.Post, url + "/tables/PainSyncItem", "{\"id\":\"alice-pain\",\"UserToken\":\"sid:alice\",\"RegionCode\":4}");
            await Send(HttpMethod.Post, url + "/tables/PainSyncItem", "{\"id\":\"bob-pain\",\"UserToken\":\"sid:bob\",\"RegionCode\":5}");
            string home;
            using (var app = new AppHarness(backendUrl: url))
            {
                home = app.Home;
                await App.PanelItemManager.SaveItemAsync(new PanelSyncItem
                {
                    DashboardPanelCode = (int)DashboardPanelType.PainLogging, PainRegionCode = (int)PainRegion.Knee, UserToken = App.USER_NOT_AUTHENTICATED
                });
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem { DevicePhysicalAddress = "AA:BB:CC:DD:EE:02" });
                var page = app.WaitForPage<AccountPage>(2);
                AppHarness.Named<Button>(page, "AccountLoginButton").SendClicked();

                AppHarness.WaitFor(() => App.PainItemManager.GetItemsAsync().Result.Any(p => p.Id == "alice-pain"));
                var panel = Assert.Single(AppHarness.WaitFor(() => ServerRows(url, "PanelSyncItem", "sid:alice").Count > 0 ? ServerRows(url, "PanelSyncItem", "sid:alice") : null));
                Assert.Equal((int)PainRegion.Knee, (int)panel["PainRegionCode"]);
                Assert.Equal("alice", (string)panel["UserTokenAuth"]);
                AppHarness.WaitFor(() => ServerRows(url, "DeviceUsageDbItem", "sid:alice").Count == 1); // the last manager's turn
                Assert.DoesNotContain(await App.PainItemManager.GetItemsAsync(), p => p.Id == "bob-pain");
                AppHarness.WaitFor(() => AppHarness.Named<Label>(page, "NameLabel").Text == "alice"); // shown when the login has returned
                Assert.True(App.AuthenticationProvider.IsAuthenticated);

                // an entry made while signed in is pushed when the dashboard appears again
                var signedIn = LogKneePain(app, 7);
                Assert.Equal("sid:alice", signedIn.UserToken);
                AppHarness.WaitFor(() => ServerRows(url, "PainSyncItem", "sid:alice").Any(r => (string)r["id"] == signedIn.Id));
            }

            // the next start, on the same Personal folder, signs in silently and pulls the user's rows
            await Send(HttpMethod.Post, url + "/tables/PainSyncItem", "{\"id\":\"alice-later\",\"UserToken\":\"sid:alice\",\"RegionCode\":4}");
            typeof(JALTERO.Authentication.AuthenticationProvider).GetProperty("User").SetValue(null, null); // a new process has none of the last one's state
            using (var app = new AppHarness(backendUrl: url, home: home))
            {
                AppHarness.WaitFor(() => App.AuthenticationProvider.IsAuthenticated);
                Assert.Contains(await App.PainItemManager.GetItemsAsync(), p => p.Id == "alice-later"); // synced before the login returned

                await App.AuthenticationProvider.LogoutAsync();
                Assert.False(App.AuthenticationProvider.IsAuthenticated);
                Assert.Null(App.AuthenticationProvider.GetUserName());
                Assert.All(new[] { App.PanelItemManager.client, App.PainItemManager.client, App.AlertItemManager.client, App.DeviceItemManager.client, App.DeviceUseManager.client },
                    client => Assert.Null(client.CurrentUser));
                AppHarness.WaitFor(() => App.PanelItemManager.GetItemsAsync().Result.All(p => p.UserToken == App.USER_NOT_AUTHENTICATED));
                Assert.Equal(App.USER_NOT_AUTHENTICATED, LogKneePain(app, 2).UserToken);
                Assert.False(await App.AuthenticationProvider.LoginAsync(true));
            }
        });

        [Fact]
        public Task LoginStampsEveryManagersRowsSavedBeforeSignIn() => WithBackend("carol", async url =>
        {
            using (var app = new AppHarness(backendUrl: url))
            {
                // FirstPainLoggingPage marks pain items of a region that has a panel with this spelling.
                await App.PainItemManager.SaveItemAsync(new PainSyncItem { RegionCode = 3, UserToken = "USER_NOT_AUTHENTICADED" });
                await App.DeviceItemManager.SaveItemAsync(new DeviceDbItem { PhysicalAddress = "AA:BB:CC:DD:EE:01", UserToken = App.USER_NOT_AUTHENTICATED });
                await App.AlertItemManager.SaveItemAsync(new MuscleActivityAlert { DevicePhysicalAddress = "AA:BB:CC:DD:EE:01", RestTime = 12 });
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem { DevicePhysicalAddress = "AA:BB:CC:DD:EE:02", TensUsageSec = 60 });

                Assert.True(await App.AuthenticationProvider.LoginAsync(false));
                Assert.NotNull(JALTERO.Authentication.AuthenticationProvider.User); // the backend login and sync are done when LoginAsync returns
                Assert.Single(ServerRows(url, "DeviceUsageDbItem", "sid:carol"));

                foreach (string table in new[] { "PainSyncItem", "DeviceDbItem", "MuscleActivityAlert", "DeviceUsageDbItem" })
                    AppHarness.WaitFor(() => ServerRows(url, table, "sid:carol").Count == 1);
                Assert.Equal(3, (int)ServerRows(url, "PainSyncItem", "sid:carol")[0]["RegionCode"]);
                Assert.All(await App.PainItemManager.GetItemsAsync(), p => Assert.Equal("sid:carol", p.UserToken));
            }
        });

        [Fact]
        public void LoginWithoutAccountShowsFailureAlert()
        {
            Environment.SetEnvironmentVariable("JALTERO_SIGNIN_USER", null);
            using (var app = new AppHarness())
            {
                var page = app.WaitForPage<AccountPage>(2);
                AppHarness.Named<Button>(page, "AccountLoginButton").SendClicked();
                var alert = AppHarness.NextAlert();
                Assert.Equal("Authentication", alert.Title);
                Assert.Equal("Failed", alert.Cancel);
                alert.Answer(false);
                Assert.False(App.AuthenticationProvider.IsAuthenticated);
                Assert.True(AppHarness.Named<Button>(page, "AccountLoginButton").IsVisible);
            }
        }

        [Fact]
        public Task LoginFailsWhenTheBackendLoginFails() => WithBackend("erin", async url =>
        {
            using (var app = new AppHarness()) // the app's backend address has no server
            {
                Assert.False(await App.AuthenticationProvider.LoginAsync(false));
                Assert.False(App.AuthenticationProvider.IsAuthenticated);
            }
        });

        [Fact]
        public Task ARowChangedOnTheServerIsOverwrittenByTheAppsSyncHandler() => WithBackend("dave", async url =>
        {
            using (var app = new AppHarness(backendUrl: url))
            {
                await App.DeviceUseManager.SaveItemAsync(new DeviceUsageDbItem { DevicePhysicalAddress = "AA:BB:CC:DD:EE:02" });
                Assert.True(await App.AuthenticationProvider.LoginAsync(false));
                AppHarness.WaitFor(() => ServerRows(url, "DeviceUsageDbItem", "sid:dave").Count == 1); // the last manager's turn
                var item = new PainSyncItem { RegionCode = 2, Intensity = 3 };
                await App.PainItemManager.SaveItemAsync(item);
                await App.PainItemManager.SyncAsync();

                var pulled = (await App.PainItemManager.GetItemsAsync()).Single(p => p.Id == item.Id);
                await Send(HttpMethod.Patch, url + "/tables/PainSyncItem/" + item.Id, "{\"Intensity\":9}", pulled.AzureVersion);
                pulled.Intensity = 5;
                await App.PainItemManager.SaveItemAsync(pulled);
                await App.PainItemManager.SyncAsync();

                Assert.Equal(5, (int)((JArray)await Send(HttpMethod.Get, url + "/tables/PainSyncItem")).Single(r => (string)r["id"] == item.Id)["Intensity"]);
            }
        });

        [Fact]
        public void StartMovesRowsOfOldPainDeviceAlertAndDeviceUseStores()
        {
            using (var app = new AppHarness(preparePersonal: home =>
            {
                OldStore(home, "test1.db", new PainSyncItem { RegionCode = 6, Intensity = 4 });
                OldStore(home, "devices.db", new DeviceDbItem { PhysicalAddress = "AA:BB:CC:DD:EE:03" });
                OldStore(home, "alerts.db", new MuscleActivityAlert { DevicePhysicalAddress = "AA:BB:CC:DD:EE:03", RestTime = 30 });
                OldStore(home, "deviceUse.db", new DeviceUsageDbItem { DevicePhysicalAddress = "AA:BB:CC:DD:EE:04", HeatUsageSec = 90 });
            }))
            {
                foreach (string old in new[] { "test1.db", "devices.db", "alerts.db", "deviceUse.db" })
                    Assert.False(File.Exists(Path.Combine(app.Personal, old)), old);
                Assert.Equal(4, AppHarness.WaitFor(() => App.PainItemManager.GetItemsAsync().Result.SingleOrDefault())?.Intensity);
                Assert.Single(App.DeviceItemManager.GetItemsAsync("AA:BB:CC:DD:EE:03").Result);
                Assert.Equal(30, Assert.Single(App.AlertItemManager.GetItemsAsync().Result).RestTime);
                Assert.Equal(90, Assert.Single(App.DeviceUseManager.GetItemsAsync().Result).HeatUsageSec);
            }
        }

        static void OldStore<T>(string home, string file, T item)
        {
            var store = new MobileServiceSQLiteStore(Path.Combine(home, file));
            store.DefineTable<T>();
            var client = new MobileServiceClient("http://127.0.0.1:9");
            client.SyncContext.InitializeAsync(store).Wait();
            client.GetSyncTable<T>().InsertAsync(item).Wait();
        }
    }
}
