/*
 * Shows a pain journal for one body region. The "+" toolbar item reveals an entry grid; its slider
 * picks a whole-number intensity and tints the grid, and Save stores a new PainSyncItem through
 * the shared App.PainItemManager. When the page appears, or when DatabasePainChangedAsync is
 * called on it as a registered listener, the region's items are fetched and grouped into calendar
 * months. Each month becomes a BarChartItemUi with per-day maximum bars and count, average and
 * range statistics. The finished charts replace the contents of HistoryStackLayout on the main
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JALTERO.DataAccess;
using JALTERO.Model;
using JALTERO.UiControls;
using JALTERO.Resx;
using Xamarin.Forms;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using JALTERO.Business;
using JALTERO.Utilities;

namespace JALTERO.ControlPages
{
    public partial class PainPage : ContentPage, PainDbQueryCaller
    {
        private static string DATE_FORMAT = "dd.MM.yyyy";
        private static String[] DESCRIPTION_STRINGS = new string[]
        {
            AppResources.DashboardPanelPainDataSubtextLeft,
            AppResources.DashboardPanelPainDataSubtextCenter,
            AppResources.DashboardPanelPainDataSubtextRight,
        };

        private PanelSyncItem panelData;
        
        private ToolbarItem addPainToolbarItem;

        /// <summary>
        /// OnSliderValueChanged indexes this array by the rounded slider value, so it needs an
        /// entry for every whole value the slider can reach.
        /// </summary>
        private Color[] painColors = AppConstants.PAIN_BACKGROUND_COLORS;
        
        /// <summary>
        /// Unlike the constructor that takes a PanelSyncItem, this one leaves panelData unset, does
        /// not subscribe to Appearing and does not register with the pain item manager.
        /// </summary>
        public PainPage()
        {
            InitializeComponent();

            var infoToolbarItem = new ToolbarItem(
                "?", 
                null,
                () =>
                {
                    // The dialog is dispatched to the main thread so that it opens from the UI
                    // thread.
                    Device.BeginInvokeOnMainThread (() => {
                        InfoDialog.DisplayInfoDialog(this, PageTypeEnum.Pain);
                    });
                }
            );                                

            ToolbarItems.Add (infoToolbarItem);

            addPainToolbarItem = new ToolbarItem(
                "+", 
                null,
                () =>
                {
                    OnAddPainJournalItemClicked();
                }
            );                                

            ToolbarItems.Add (addPainToolbarItem);


            // The title is rebuilt on every size change from the region code's friendly string, so
            // it needs panelData to be set.
            SizeChanged += OnContentViewSizeChanged;

            PainIntensitySlider.ValueChanged += this.OnSliderValueChanged;            
        }


        public PainPage(PanelSyncItem data)
        {
            
            this.panelData = data;  // data will be always !null since this page shall only be accessed through the dashboard button 
            
            InitializeComponent();

            var infoToolbarItem = new ToolbarItem(
                "?", 
                null,
                () =>
                {
                    Device.BeginInvokeOnMainThread (() => {
                        InfoDialog.DisplayInfoDialog(this, PageTypeEnum.Pain);
                    });
                }
            );                                

            ToolbarItems.Add (infoToolbarItem);

            addPainToolbarItem = new ToolbarItem(
                "+", 
                null,
                () =>
                {
                    OnAddPainJournalItemClicked();
                }
            );                                

            ToolbarItems.Add (addPainToolbarItem);


            SizeChanged += OnContentViewSizeChanged;
            // Subscribing here reloads the region's history each time the page is shown, not only
            // once at construction.
            this.Appearing += OnAppearing;

            PainIntensitySlider.ValueChanged += this.OnSliderValueChanged;

            // Registers this page as a PainDbQueryCaller listener with the shared manager.
            App.PainItemManager.AddListener(this);
        }

        /// <summary>
        /// Runs as an async void event handler: it awaits the region query, then hands the list to
        /// the chart builder.
        /// </summary>
        public async void OnAppearing(object sender, EventArgs args)
        {
            var result = await App.PainItemManager.GetItemsForRegionAsync((PainRegion)this.panelData.PainRegionCode);
            this.DatabasePainQueryRegionComplete(result);
        }

        private void OnContentViewSizeChanged(object sender, EventArgs args)
        {          
            Title = AppResources.DashboardPanelPainLoggingTitle + ": " + ((PainRegion)panelData.PainRegionCode).ToFriendlyString();
        }

        protected override void OnAppearing()
        {   
            base.OnAppearing();                        
        }

        /// <summary>
        /// Each value is Next(1000 * max) scaled by 0.001, so it falls in [0, max) in steps of
        /// 0.001; with max 10 the range is 0 to 9.999.
        /// </summary>
        private double [] GenerateNewRandomData (int length, int max)
        {
            var lastValues = new double[length];            

            var random = new Random();
            for (int i = 0; i < lastValues.Length; i++)
            {
                lastValues[i] = random.Next(1000 * max) * 0.001;                
            }

            return lastValues;
        }

        public void OnAddPainJournalItemClicked()
        {
            AddPainJournalItemGrid.IsVisible = true;
        }

        public async void OnSaveButtonClicked(object sender, EventArgs args)
        {
            // The form is hidden at once, before the save is awaited.
            AddPainJournalItemGrid.IsVisible = false;

            // Falls back to the unauthenticated marker when there is no client or no signed-in
            // user.
            String tok = App.USER_NOT_AUTHENTICATED;
            if (App.PainItemManager.client != null && App.PainItemManager.client.CurrentUser != null)
            {
                tok = App.PainItemManager.client.CurrentUser.UserId;
            }

            PainSyncItem data = new PainSyncItem();            
            // The slider has already been snapped to whole steps by OnSliderValueChanged, so this
            // cast does not drop a fraction.
            data.Intensity = (int)PainIntensitySlider.Value;
            data.RegionCode = this.panelData.PainRegionCode;
            data.LoggedDate = DateTime.Now;
            data.UserToken = tok;

            await App.PainItemManager.SaveItemAsync(data, false);

            // Resetting to 0 also runs OnSliderValueChanged, which sets the grid colour back to
            // painColors[0] for the next entry.
            PainIntensitySlider.Value = 0;
        }

        public void OnCancelButtonClicked(object sender, EventArgs args)
        {
            AddPainJournalItemGrid.IsVisible = false;
            PainIntensitySlider.Value = 0;
        }

        void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
        {                       
            // Rounds to the nearest whole step. For example, 3.6 becomes 4, the slider is set to 4
            // and the grid takes painColors[4].
            double newStep = Math.Round(e.NewValue / 1.0);
            PainIntensitySlider.Value = newStep * 1.0;            
            AddPainJournalItemGrid.BackgroundColor = painColors[(int)newStep];
        }

        /// <summary>
        /// This interface member does no work here; region results arrive through
        /// DatabasePainQueryRegionComplete instead.
        /// </summary>
        public void DatabasePainQueryComplete(List<PainSyncItem> list)
        {
        }

        /// <summary>
        /// Builds the charts in two passes: first it collects the distinct months that hold items,
        /// in order of first appearance, then it builds one chart per month from the items in that
        /// month.
        /// </summary>
        private void GenerateBarChartsFromData(List<PainSyncItem> list)
        {
            var barCharts = new List<BarChartItemUi>();

            // A day's bar height is rowHeight * intensity / barGraphScale; for example, an
            // intensity of 7 gives 130 * 7 / 10 = 91.
            double barGraphScale = 10.0;
            double rowHeight = 130;

            var monthStarts = new List<DateTime>();
            var monthEnds = new List<DateTime>();
            var monthStrings = new List<string>();

            foreach (PainSyncItem item in list)
            {
                DateTime itemdt = item.LoggedDate;

                if (monthStarts.Count() == 0)
                {
                    monthStarts.Add(Utility.FIND_START_TIME_IN_MONTH(itemdt));
                    monthEnds.Add(Utility.FIND_END_TIME_IN_MONTH(itemdt));
                    monthStrings.Add(Utility.FIND_MONTH_YEAR_TEXT_STRING(itemdt));
                }
                else
                {
                    bool wasFound = false;

                    for (int i = 0; i < monthStarts.Count(); i++)
                    {
                        // A month is matched when its start <= date < its end, so an item is added
                        // to an existing month rather than creating a duplicate entry.
                        if (itemdt >= monthStarts[i] && itemdt < monthEnds[i]) {
                            wasFound = true;
                            break;
                        }
                    }

                    if (!wasFound)
                    {
                        monthStarts.Add(Utility.FIND_START_TIME_IN_MONTH(itemdt));
                        monthEnds.Add(Utility.FIND_END_TIME_IN_MONTH(itemdt));
                        monthStrings.Add(Utility.FIND_MONTH_YEAR_TEXT_STRING(itemdt));
                    }
                }
            }

            for (int j = 0; j < monthStarts.Count(); j++)
            {
                var bar = new BarChartItemUi();

                int numberOfPainItems = 0;
                double totalIntensity = 0;
                // Min starts at 10 and max at 0, so the first intensity between 0 and 10 replaces
                // both.
                int minimumIntensity = 10;
                int maximumIntensity = 0;

                // One slot per calendar day, indexed by Day - 1.
                var data = new double[Utility.FIND_DAYS_IN_MONTH(monthStarts[j])];
                var available = new bool[data.Length];

                for (int c = 0; c < available.Length; c++)
                {
                    available[c] = false;
                }

                foreach (PainSyncItem item in list)
                {
                    DateTime itemdt = item.LoggedDate;

                    if (itemdt >= monthStarts[j] && itemdt < monthEnds[j])
                    {
                        // Every entry counts towards the statistics, but the bar keeps only the
                        // highest intensity logged that day.
                        available[itemdt.Day - 1] = true;
                        numberOfPainItems++;
                        totalIntensity += item.Intensity;

                        if (data[itemdt.Day - 1] < item.Intensity)
                        {
                            data[itemdt.Day - 1] = item.Intensity;
                        }

                        if (item.Intensity <= minimumIntensity)
                        {
                            minimumIntensity = item.Intensity;
                        }
                        if (item.Intensity >= maximumIntensity)
                        {
                            maximumIntensity = item.Intensity;
                        }
                    }
                }

                var newData = new double[data.Length];
                for (int d = 0; d < data.Length; d++)
                {
                    if (available[d])
                    {
                        newData[d] = rowHeight * data[d] / barGraphScale;
                    }
                    else
                    {
                        // -1 marks a day with no entry, which keeps it distinct from a logged
                        // intensity of 0 (height 0).
                        newData[d] = -1;
                    }
                }

                bar.SetDataItems(newData);

                double averageIntensity = totalIntensity / numberOfPainItems;
                
                // The format shows at most one decimal. For entries 4, 7 and 6, the count is "3",
                // the average 17/3 shows as "5.7" and the range is "4-7".
                string formatString = "{0:0.#}";
                

                string [] stats = new string[]
                {
                    numberOfPainItems + "",  
                    String.Format (formatString, averageIntensity) ?? "",  
                    String.Format (formatString, minimumIntensity) + "-" + String.Format(formatString, maximumIntensity) 
                };
                

                bar.SetStatistics(stats);
                bar.SetStatisticsDescriptors(DESCRIPTION_STRINGS);

                bar.SetHeader(monthStrings[j]);
                
                barCharts.Add(bar);                
            }

            // Layout changes are posted to the main thread because this method runs after awaited
            // queries. Inserting each chart at index 0 reverses the build order, so the last month
            // built ends up on top.
            Device.BeginInvokeOnMainThread(() => {
                HistoryStackLayout.Children.Clear();

                foreach (BarChartItemUi bar in barCharts)
                {
                    HistoryStackLayout.Children.Insert(0, bar);
                    // Each chart is refreshed after it joins the layout.
                    bar.UpdateAllData();
                }
            });
        }

        public void DatabasePainQueryRegionComplete(List<PainSyncItem> list)
        {
            GenerateBarChartsFromData(list);
        }

        public async Task DatabasePainSaveItemCompleteAsync ()
        {
            // Awaits a fresh query for this page's region.
            await App.PainItemManager.GetItemsForRegionAsync((PainRegion)this.panelData.PainRegionCode);
        }


        public async Task DatabasePainChangedAsync ()
        {
            // Reloads the region and rebuilds every month chart from the full result.
            var result = await App.PainItemManager.GetItemsForRegionAsync((PainRegion)this.panelData.PainRegionCode);
            this.DatabasePainQueryRegionComplete(result);
        }
    }
}
