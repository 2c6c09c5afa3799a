using Xamarin.Forms;

namespace JALTERO.ControlPages
{
    public interface IBarChartControl
    {
        void AddBarChart(Grid grid);

        void SetBarChartData(double[] data, Grid grid);

        void SetBarChartData(bool scale, double[] data, Grid grid);

        void SetBarChartData2d(double[][] data2d, Grid grid);
    }
}
