/*
 * A platform bar chart, fetched through DependencyService, that fills a Grid with bars.
 */
using Xamarin.Forms;

namespace JALTERO.ControlPages
{
    public interface IBarChartControl
    {
        void SetBarChartData(bool scale, double[] data, Grid grid);
    }
}
