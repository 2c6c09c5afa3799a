/*
 * Tests that the "?" toolbar item on each page opens an info alert with that page's own text, and
 * that the app's resource culture follows the current culture. AssertInfo is the shared check, and
 * the first test walks the dashboard, the account tab, the add page, the first-pain dialog and the
 * pain page in turn.
 */
using System.Globalization;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.Dashboard;
using JALTERO.Dashboard.AddPanel;
using JALTERO.Resx;
using Xamarin.Forms;
using Xunit;

namespace JALTERO.Tests
{
    public class InfoAndLanguageTests
    {
        /// <summary>
        /// Activates the page's "?" item and takes the next alert from the harness. It checks that
        /// the alert belongs to this page and has the expected message and cancel text, then
        /// answers it with false to close it.
        /// </summary>
        internal static void AssertInfo(Page page, string message)
        {
            AppHarness.Toolbar(page, "?").Activate();
            var alert = AppHarness.NextAlert();
            Assert.Same(page, alert.Page);
            Assert.Equal(message, alert.Message);
            Assert.Equal(AppResources.InfoDialogCancelButton, alert.Cancel);
            alert.Answer(false);
        }

        [Fact]
        public void EachPageShowsItsOwnInfoText()
        {
            // One saved neck pain-logging panel gives the dashboard a panel to tap at the end of
            // the walk.
            using (var app = Dash.StartWithRows(() => Dash.SavePanel(DashboardPanelType.PainLogging, PainRegion.Neck)))
            {
                AssertInfo(app.WaitForPage<DashboardPage>(), AppResources.InfoDialogMessageDashboard);
                // Index 2 is the account tab, the third child of the tabs.
                AssertInfo(app.WaitForPage<AccountPage>(2), AppResources.InfoDialogMessageAccount);

                var addPage = Dash.OpenAddPage(app);
                AssertInfo(addPage, AppResources.InfoDialogMessageAddPanelAndroid);
                AssertInfo(Dash.OpenFirstPain(app, 1, addPage), AppResources.InfoDialogMessageFirstPain);
                // Cancels the first-pain item on top of the first tab before the neck panel is
                // tapped.
                AppHarness.Named<Button>(app.Top(0), "CancelPainItemButton").SendClicked();

                Dash.Panel(app, Dash.PainTitle(PainRegion.Neck)).frame.SendTap();
                AssertInfo(app.WaitForPage<PainPage>(), AppResources.InfoDialogMessagePain);
            }
        }

        // The resources follow the Android locale (there is only the neutral English resx: strings fall back to it)
        [Fact]
        public void ResourcesFollowTheAndroidLocale()
        {
            // The culture is saved here and restored in finally, so later tests run in the culture
            // they started with.
            CultureInfo before = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-AT");
            try
            {
                // The harness starts only after the culture is set, so start-up sees de-AT.
                using (var app = new AppHarness())
                {
                    Assert.Equal("de-AT", AppResources.Culture.Name);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }
    }
}
