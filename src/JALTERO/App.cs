/*
 * Builds the shared Xamarin.Forms app: it sets the resource culture from the platform's ILocalize,
 * creates the authentication provider and shows a tabbed main page with dashboard, tips and
 * account tabs. The Bluetooth adapter, the mobile service client and the item managers live in
 * static properties filled by the Set methods, so pages reach them through App.
 */
using JALTERO.Authentication;
using JALTERO.Bluetooth;
using JALTERO.ControlPages;
using JALTERO.Dashboard;
using JALTERO.Resx;
using JALTERO.ServiceAccess;
using Microsoft.WindowsAzure.MobileServices;
using Xamarin.Forms;

namespace JALTERO
{
    public class App : Application
    {
        public const string AppName = "JALTERO";
        public const string USER_NOT_AUTHENTICATED = "USER_NOT_AUTHENTICATED";

        /// <summary>
        /// The constructor reads it once and hands it to DashboardPage, so SetAdapter must run
        /// before App is created or the dashboard gets null.
        /// </summary>
        public static IBluetoothAdapter Adapter { get; private set; }
        public static MobileServiceClient CommonServiceClient { get; private set; }
        public static PainItemManager PainItemManager { get; private set; }
        public static PanelItemManager PanelItemManager { get; private set; }
        public static DeviceItemManager DeviceItemManager { get; private set; }
        public static AlertItemManager AlertItemManager { get; private set; }
        public static DeviceUseManager DeviceUseManager { get; private set; }
        public static AuthenticationProvider AuthenticationProvider { get; private set; }

        public App()
        {
            // Set first so that every page built below reads its AppResources texts in the
            // device's culture.
            AppResources.Culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            AuthenticationProvider = new AuthenticationProvider();

            MainPage = new TabbedPage
            {
                Children =
                {
                    new NavigationPage(new DashboardPage(Adapter)) { Title = AppResources.DashboardPanelTitleLabel },
                    new NavigationPage(new TipsPage()) { Title = "tips" },
                    new NavigationPage(new AccountPage()) { Title = AppResources.AccountTitleLabel }
                }
            };
        }

        /// <summary>
        /// Replacing the adapter later does not reach the DashboardPage already built.
        /// </summary>
        public static void SetAdapter(IBluetoothAdapter adapter)
        {
            Adapter = adapter;
        }

        public static void SetCommonServiceClient(MobileServiceClient client)
        {
            CommonServiceClient = client;
        }

        public static void SetPainItemManager(PainItemManager manager)
        {
            PainItemManager = manager;
        }

        public static void SetPanelItemManager(PanelItemManager manager)
        {
            PanelItemManager = manager;
        }

        public static void SetDeviceItemManager(DeviceItemManager manager)
        {
            DeviceItemManager = manager;
        }

        public static void SetAlertItemManager(AlertItemManager manager)
        {
            AlertItemManager = manager;
        }

        public static void SetDeviceUseManager(DeviceUseManager manager)
        {
            DeviceUseManager = manager;
        }
    }
}
