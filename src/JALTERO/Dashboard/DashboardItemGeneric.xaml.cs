/*
 * Shows one dashboard panel. AddDataToPanel stores the panel's record and fills the title, header,
 * subtext and chart labels for its panel type. Data arrives through the query-caller interfaces:
 * AddToDay counts pain entries, device use sessions or muscle alerts into seven daily buckets, and
 * ShowData puts the bars and a headline value on screen on the main thread. Pain panels show the
 * seven-day total, while device use and alert panels show today's bucket. The Changed methods
 * refetch from App's managers using panelData, so AddDataToPanel must run before them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JALTERO.Business;
using JALTERO.ControlPages;
using JALTERO.DataAccess;
using JALTERO.Model;
using JALTERO.Resx;
using Xamarin.Forms;

namespace JALTERO.Dashboard
{
    /// <summary>
    /// A dashboard panel: title for its type and the last seven days of its data
    /// </summary>
    public partial class DashboardItemGeneric : ContentView, PainDbQueryCaller, DeviceUseQueryCaller, AlertDbQueryCaller
    {
        /// <summary>
        /// The number of bars; index 6 is today and index 0 is six days ago.
        /// </summary>
        const int DAYS_SHOWN = 7;

        public string ID { get; set; }
        public PanelSyncItem panelData { get; set; }
        public DashboardPanelType panelType { get; set; }
        public Frame frame { get; set; }

        public DashboardItemGeneric(PanelSyncItem panelItem)
        {
            InitializeComponent();
            frame = PanelFrame;
        }

        /// <summary>
        /// Keep the panel's data and show the title and texts of its type
        /// </summary>
        public void AddDataToPanel(PanelSyncItem panelItem)
        {
            panelData = panelItem;
            // The stored code is cast straight to the enum; a code without a named member falls to
            // the default case, and its number becomes the title.
            panelType = (DashboardPanelType)panelItem.DashboardPanelCode;
            switch (panelType)
            {
                case DashboardPanelType.PainLogging:
                    // The region name appears both in the title and as the left subtext.
                    var region = ((PainRegion)panelItem.PainRegionCode).ToFriendlyString();
                    SetTexts(AppResources.DashboardPanelPainLoggingTitle + ": " + region,
                        AppResources.DashboardPanelPainDataHeaderLeft, AppResources.DashboardPanelPainDataHeaderCenter, AppResources.DashboardPanelPainDataHeaderRight,
                        region, AppResources.DashboardPanelPainDataSubtextCenter, AppResources.DashboardPanelPainDataSubtextRight,
                        AppResources.DashboardPanelPainBarChartDescriptionLabel);
                    break;
                case DashboardPanelType.ChangeNeck:
                case DashboardPanelType.ChangeArm:
                case DashboardPanelType.ChangeShoulder:
                    SetTexts(panelType == DashboardPanelType.ChangeNeck ? AppResources.DashboardPanelChangeNeckTitle : AppResources.DashboardPanelChangeArmTitle,
                        AppResources.DashboardPanelChangeDataHeaderLeft, AppResources.DashboardPanelChangeDataHeaderCenter, AppResources.DashboardPanelChangeDataHeaderRight,
                        AppResources.DashboardPanelChangeDataSubtextLeft, AppResources.DashboardPanelChangeDataSubtextCenter, AppResources.DashboardPanelChangeDataSubtextRight,
                        AppResources.DashboardPanelChangeBarChartDescriptionLabel);
                    break;
                case DashboardPanelType.ActivateKnee:
                    SetTexts(AppResources.DashboardPanelActivateKneeTitle,
                        AppResources.DashboardPanelActivateDataHeaderLeft, AppResources.DashboardPanelActivateDataHeaderCenter, AppResources.DashboardPanelActivateDataHeaderRight,
                        AppResources.DashboardPanelActivateDataSubtextLeft, AppResources.DashboardPanelActivateDataSubtextCenter, AppResources.DashboardPanelActivateDataSubtextRight,
                        AppResources.DashboardPanelActivateBarChartDescriptionLabel);
                    break;
                case DashboardPanelType.RelaxLegs:
                    SetTexts(AppResources.DashboardPanelRelaxLegsTitle,
                        AppResources.DashboardPanelRelaxLegsDataHeaderLeft, AppResources.DashboardPanelRelaxLegsDataHeaderCenter, AppResources.DashboardPanelRelaxLegsDataHeaderRight,
                        AppResources.DashboardPanelRelaxLegsDataSubtextLeft, AppResources.DashboardPanelRelaxLegsDataSubtextCenter, AppResources.DashboardPanelRelaxLegsDataSubtextRight,
                        AppResources.DashboardPanelRelaxLegsBarChartDescriptionLabel);
                    break;
                default:
                    // Types without their own case, such as Change, Tips and Community, get the
                    // enum name as title and empty labels.
                    SetTexts(panelType.ToString(), "", "", "", "", "", "", "");
                    break;
            }
        }

        private void SetTexts(string title, string headerLeft, string headerCenter, string headerRight,
            string subtextLeft, string subtextCenter, string subtextRight, string chartDescription)
        {
            TitleLabel.Text = title;
            HeaderLeftLabel.Text = headerLeft;
            HeaderCenterLabel.Text = headerCenter;
            HeaderRightLabel.Text = headerRight;
            SubtextLeftLabel.Text = subtextLeft;
            SubtextCenterLabel.Text = subtextCenter;
            SubtextRightLabel.Text = subtextRight;
            ChartDescriptionLabel.Text = chartDescription;
        }

        /// <summary>
        /// Add an amount to the day of the time, days[6] is today; times outside the last seven days are left out
        /// </summary>
        private static void AddToDay(double[] days, DateTime time, double amount)
        {
            // Example: an item from two days ago gives 6 - 2 = 4. An item from seven days ago
            // gives -1 and one dated tomorrow gives 7, and both are dropped. Only the date counts,
            // so the time of day never moves an item to another day.
            var day = DAYS_SHOWN - 1 - (int)(DateTime.Today - time.Date).TotalDays;
            if (day >= 0 && day < DAYS_SHOWN)
            {
                days[day] += amount;
            }
        }

        private void ShowData(double[] days, double value)
        {
            // Posts the update to the UI thread, since the query that calls this may finish on
            // another thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // The 0.# format keeps at most one decimal, so 12.0 shows as 12 and 2.5 as 2.5.
                ValueLabel.Text = string.Format("{0:0.#}", value);
                DependencyService.Get<IBarChartControl>().SetBarChartData(true, days, ChartGrid);
            });
        }

        // Pain panels: pain events per day, the value is the events of the last seven days

        public void DatabasePainQueryRegionComplete(List<PainSyncItem> list)
        {
            var days = new double[DAYS_SHOWN];
            double total = 0;
            foreach (var item in list)
            {
                // Each pain entry counts once, on its logged day.
                AddToDay(days, item.LoggedDate, 1);
            }
            // The headline value is the total of the seven buckets, so entries older than that
            // leave it unchanged.
            foreach (var count in days)
            {
                total += count;
            }
            ShowData(days, total);
        }

        public async Task DatabasePainSaveItemCompleteAsync()
        {
            await DatabasePainChangedAsync();
        }

        public async Task DatabasePainChangedAsync()
        {
            // Refetches every entry for this panel's region and recounts from scratch.
            DatabasePainQueryRegionComplete(await App.PainItemManager.GetItemsForRegionAsync((PainRegion)panelData.PainRegionCode));
        }

        // Activate Knee: minutes of use per day, Relax Legs: sessions (cycles) per day; the value is today's

        public async Task DatabaseDeviceUseCompleteAsync(List<DeviceUsageDbItem> list)
        {
            var days = new double[DAYS_SHOWN];
            foreach (var item in list)
            {
                // Activate Knee adds the session length in minutes (SessionDurationSec / 60);
                // every other type adds 1 per session, as Relax Legs does.
                AddToDay(days, item.SessionStart, panelType == DashboardPanelType.ActivateKnee ? item.SessionDurationSec / 60 : 1);
            }
            // The headline value is today's bucket, the last index.
            ShowData(days, days[DAYS_SHOWN - 1]);
        }

        public async Task DatabaseDeviceUseSaveItemCompleteAsync()
        {
            await DatabaseDeviceUseChangedAsync();
        }

        public async Task DatabaseDeviceUseChangedAsync()
        {
            // Sessions are fetched by the device address stored in the panel record.
            await DatabaseDeviceUseCompleteAsync(await App.DeviceUseManager.GetItemsForDeviceAsync(panelData.DevicePhysicalAddress));
        }

        // Change: muscle activity alerts per day; the value is today's

        public async Task DatabaseAlertSaveItemCompleteAsync(string id)
        {
            // The saved alert's id is not used; all alerts for the device are recounted.
            await DatabaseAlertChangedAsync();
        }

        public async Task DatabaseAlertChangedAsync()
        {
            var days = new double[DAYS_SHOWN];
            // Alerts are fetched by the panel's device address and counted once each on their
            // alert day.
            foreach (var item in await App.AlertItemManager.GetItemsAsync(panelData.DevicePhysicalAddress))
            {
                AddToDay(days, item.AlertTime, 1);
            }
            ShowData(days, days[DAYS_SHOWN - 1]);
        }
    }
}
