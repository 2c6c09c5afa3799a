using JALTERO.ControlPages;
using Xamarin.Forms;

namespace JALTERO.UiControls
{
    public partial class BarChartItemUi : ContentView
    {
        /// <summary>
        /// With these defaults UpdateAllData can run before any setter: no bars and empty texts.
        /// </summary>
        double[] dataItems = new double[0];
        /// <summary>
        /// Statistics and descriptors need at least three entries, since UpdateAllData reads
        /// indexes 0 to 2.
        /// </summary>
        string[] statistics = { "", "", "" };
        string[] descriptors = { "", "", "" };
        string header = "";
        bool scaling;

        public BarChartItemUi()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One value per bar, -1 where the slot has no data
        /// </summary>
        public void SetDataItems(double[] data)
        {
            // The array is kept as given, so later changes to it show up at the next
            // UpdateAllData.
            dataItems = data;
        }

        public void SetStatistics(string[] stats)
        {
            statistics = stats;
        }

        public void SetStatisticsDescriptors(string[] descriptorTexts)
        {
            descriptors = descriptorTexts;
        }

        public void SetHeader(string text)
        {
            header = text;
        }

        /// <summary>
        /// true: bars scaled to the chart's height, false: the values are the bar heights
        /// </summary>
        public void SetScaling(bool scale)
        {
            scaling = scale;
        }

        /// <summary>
        /// Show the texts and draw the bars (on the main thread)
        /// </summary>
        public void UpdateAllData()
        {
            HeaderLabel.Text = header;
            StatisticLeftLabel.Text = statistics[0];
            StatisticCenterLabel.Text = statistics[1];
            StatisticRightLabel.Text = statistics[2];
            DescriptorLeftLabel.Text = descriptors[0];
            DescriptorCenterLabel.Text = descriptors[1];
            DescriptorRightLabel.Text = descriptors[2];
            // Needs an IBarChartControl implementation registered with DependencyService on the
            // running platform.
            DependencyService.Get<IBarChartControl>().SetBarChartData(scaling, dataItems, BarChartGrid);
        }

        /// <summary>
        /// Long statistics (time spans) get a smaller font so the three fit side by side
        /// </summary>
        public void AdjustFontSizeTextData()
        {
            foreach (var label in new[] { StatisticLeftLabel, StatisticCenterLabel, StatisticRightLabel })
            {
                // "1:05:30" has 7 characters and gets 12, while "42" gets 18. A null text also
                // gets 18.
                label.FontSize = label.Text != null && label.Text.Length > 6 ? 12 : 18;
            }
        }
    }
}
