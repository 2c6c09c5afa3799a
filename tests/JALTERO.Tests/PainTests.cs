/*
 * Tests the knee pain page, which is opened by tapping the knee panel. It seeds four knee items
 * across two months and one hip item, then checks the monthly chart statistics and the daily bars.
 * It also adds items through the add grid, first cancelling and then saving.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.UiControls;
using JALTERO.Utilities;
using Xamarin.Forms;
using Xunit;

namespace JALTERO.Tests
{
    public class PainTests
    {
        /// <summary>
        /// 09:00 on the first day of the current month; ten days back always lands in the previous
        /// month.
        /// </summary>
        static readonly DateTime ThisMonth = Utility.FIND_START_TIME_IN_MONTH(DateTime.Now).AddHours(9);
        static readonly DateTime LastMonth = ThisMonth.AddDays(-10);

        /// <summary>
        /// Knee items this month are 2 and 6 on day 1 (09:00 and 12:00) and 4 on day 2; last month
        /// has one knee item of 8. The hip item stays off the knee page but still counts in the
        /// manager's total.
        /// </summary>
        static AppHarness StartWithKneeHistory() => Dash.StartWithRows(async () =>
        {
            await Dash.SavePain(PainRegion.Knee, 2, ThisMonth);
            await Dash.SavePain(PainRegion.Knee, 6, ThisMonth.AddHours(3));
            await Dash.SavePain(PainRegion.Knee, 4, ThisMonth.AddDays(1));
            await Dash.SavePain(PainRegion.Knee, 8, LastMonth);
            await Dash.SavePain(PainRegion.Hip, 1, ThisMonth);
            await Dash.SavePanel(DashboardPanelType.PainLogging, PainRegion.Knee);
        });

        static PainPage OpenPainPage(AppHarness app)
        {
            Dash.Panel(app, Dash.PainTitle(PainRegion.Knee)).frame.SendTap();
            return app.WaitForPage<PainPage>();
        }

        /// <summary>
        /// Waits until a chart exists whose header shows the given month's month-year text.
        /// </summary>
        static BarChartItemUi Chart(PainPage page, DateTime month) => AppHarness.WaitFor(() =>
            AppHarness.Descendants<BarChartItemUi>(page).FirstOrDefault(b => Dash.Text(b, "HeaderLabel") == Utility.FIND_MONTH_YEAR_TEXT_STRING(month)));

        /// <summary>
        /// Joins the left, center and right statistic labels with spaces; the data below reads as
        /// count, mean and min-max range.
        /// </summary>
        static string Stats(BarChartItemUi chart) =>
            Dash.Text(chart, "StatisticLeftLabel") + " " + Dash.Text(chart, "StatisticCenterLabel") + " " + Dash.Text(chart, "StatisticRightLabel");

        [Fact]
        public void PainHistoryShowsMonthlyChartsAndAddsItems()
        {
            using (var app = StartWithKneeHistory())
            {
                var page = OpenPainPage(app);
                Assert.Equal(Dash.PainTitle(PainRegion.Knee), page.Title);
                var chart = Chart(page, ThisMonth);
                // This month 2, 6 and 4 give count 3, mean 4 and range 2-6; last month's single 8
                // gives "1 8 8-8".
                Assert.Equal("3 4 2-6", Stats(chart));
                Assert.Equal("1 8 8-8", Stats(Chart(page, LastMonth)));
                // Only two months hold knee items, so there are two charts; the hip item adds
                // none.
                Assert.Equal(2, AppHarness.Descendants<BarChartItemUi>(page).Count());
                // Per day: the day's highest intensity as bar height (130 per 10); days without items black
                var bars = AppHarness.Descendants<BoxView>(chart).ToArray();
                Assert.Equal(Utility.FIND_DAYS_IN_MONTH(ThisMonth), bars.Length);
                // Day 1's highest value, 6, gives 78 and day 2's 4 gives 52, at 13 per unit.
                Assert.Equal(new double[] { 78, 52 }, bars.Take(2).Select(b => b.HeightRequest));
                Assert.All(bars.Skip(2), b => Assert.Equal(Color.Black, b.Color));

                AppHarness.Toolbar(page, "+").Activate();
                Assert.True(AppHarness.Named<Grid>(page, "AddPainJournalItemGrid").IsVisible);
                // The slider value is set, but cancel hides the grid and the store keeps 5 items:
                // 4 knee and 1 hip.
                AppHarness.Descendants<Slider>(page).Single().Value = 3;
                AppHarness.Descendants<Button>(page).First(b => b.Text == "cancel").SendClicked();
                Assert.False(AppHarness.Named<Grid>(page, "AddPainJournalItemGrid").IsVisible);
                Assert.Equal(5, App.PainItemManager.GetItemsAsync().Result.Count);

                AppHarness.Toolbar(page, "+").Activate();
                AppHarness.Descendants<Slider>(page).Single().Value = 8;
                AppHarness.Descendants<Button>(page).First(b => b.Text == "save").SendClicked();
                // A saved 8 lands in the current month: 2, 6, 4 and 8 give count 4, mean 5 and
                // range 2-8.
                AppHarness.WaitFor(() => Stats(Chart(page, ThisMonth)) == "4 5 2-8");
                Assert.Equal(6, App.PainItemManager.GetItemsAsync().Result.Count);
            }
        }
    }
}
