/*
 * Draws bar charts into a Xamarin.Forms Grid and is registered as the platform's IBarChartControl
 * dependency. Each drawing method builds one bottom-aligned BoxView per value, clears the grid,
 * then adds the bars side by side in successive columns, so every call replaces the previous
 * chart. The scaled variants size bars so the largest value reaches 70% of the grid's current
 * height. Every call also stores its grid in localGrid, which ShowNewDay reuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALTERO.ControlPages;
using Xamarin.Forms;
[assembly: Xamarin.Forms.Dependency(typeof(JALTERO.Droid.BarChartControl))]

namespace JALTERO.Droid
{
    class BarChartControl : IBarChartControl
    {

        Color barColor = AppConstants.BarChartBarColor;
        /// <summary>
        /// Grid from the most recent drawing call; ShowNewDay needs one of those calls to have run
        /// first.
        /// </summary>
        private Grid localGrid;

        public BarChartControl()
        {  }

        /* Assumes only one BarChart instance per AppActivity */
        public void AddBarChart(Grid grid)
        {
            // Draws 16 placeholder bars, each from 0 up to just under 120 units tall; a new
            // time-seeded Random per call gives a different chart each time.
            localGrid = grid;
            List<View> boxes = new List<View>();
            
            Random r = new Random();
            int n = 16;

            for (int i = 0; i < n; i++)
            {
                BoxView boxView = new BoxView()
                {
                    Color = barColor,
                    HeightRequest = 120 * r.NextDouble(),
                    VerticalOptions = LayoutOptions.End
                };
                boxes.Add(boxView);
            }
            grid.Children.Clear();
            grid.Children.AddHorizontal(boxes);
        }

        public void SetBarChartData(double[] data, Grid grid)
        {
            localGrid = grid;
            int n = data.Count();
            List<View> boxes = new List<View>();
            // Linq Max throws on an empty array. A maximum below 1 is replaced by 10, so all-zero
            // or tiny data gets a fixed scale.
            double maxData = data.Max();
            if (maxData < 1)
                maxData = 10;

            double height = grid.Height;
            // Example: grid height 200 and max 50 give 0.7*200/50 = 2.8, so the value 50 draws 140
            // units tall.
            double scaleFactor = 0.7 * height / maxData;
            for (int i = 0; i < n; i++)
            {
                BoxView boxView = new BoxView()
                {
                    Color = barColor,
                    HeightRequest = data[i] * scaleFactor,
                    VerticalOptions = LayoutOptions.End
                };
                boxes.Add(boxView);
            }
            grid.Children.Clear();
            grid.Children.AddHorizontal(boxes);
        }

        public void SetBarChartData(bool scale, double[] data, Grid grid)
        {
            localGrid = grid;
            int n = data.Count();
            List<View> boxes = new List<View>();

            // With scale set, bars follow the 70% rule; without it, values are used directly as
            // heights in device units.
            if (scale)
            {
                double height = grid.Height;
                double maxData = data.Max();
                if (maxData < 1)
                    maxData = 10;
                double scaleFactor = 0.7 * height / maxData;
                for (int i = 0; i < n; i++)
                {
                    Color fillColor = barColor;
                    double fillSize = data[i];
                    // Negatives become black markers 1% of the maximum tall; with max 50 and
                    // height 200 that is 0.5*2.8 = 1.4 units.
                    if (data[i] < 0)
                    {
                        fillColor = Color.Black;
                        fillSize = .01 * maxData;
                    }

                    BoxView boxView = new BoxView()
                    {
                        Color = fillColor,
                        HeightRequest = fillSize * scaleFactor,
                        VerticalOptions = LayoutOptions.End
                    };
                    boxes.Add(boxView);
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    Color fillColor = barColor;
                    double fillSize = data[i];
                    // Unscaled, negatives draw as black one-unit bars and zeros as one-unit bars
                    // in the normal colour, so every entry stays visible.
                    if (data[i] < 0)
                    {
                        fillColor = Color.Black;
                        fillSize = 1;
                    }
                    if (data[i] == 0)
                        fillSize = 1;
                    BoxView boxView = new BoxView()
                    {
                        Color = fillColor,
                        HeightRequest = fillSize,
                        VerticalOptions = LayoutOptions.End
                    };
                    boxes.Add(boxView);
                }
            }
            grid.Children.Clear();
            grid.Children.AddHorizontal(boxes);
        }

        public void SetBarChartData2d(double[][] data2d, Grid grid)
        {
            localGrid = grid;
            int n = data2d.Count();
            List<View> boxes = new List<View>();
            
            double height = grid.Height;
            // Each row of the jagged array is summed and drawn as one bar; largestTotal starts at
            // 0, so only a positive total sets the scale.
            double[] totals = new double[data2d.GetLength(0)];
            double largestTotal = 0;
            for (int i = 0; i < data2d.GetLength(0); i++)
            {
                totals[i] = 0;
                for (int j = 0; j < data2d[i].Length; j++)
                    totals[i] += data2d[i][j];
                if (totals[i] > largestTotal)
                    largestTotal = totals[i];
            }
            // Example: rows {2,3} and {10} total 5 and 10; at height 200 the factor is 14, giving
            // bars of 70 and 140.
            double scaleFactor = 0.7 * height / largestTotal;
            for (int i = 0; i < n; i++)
            {
                BoxView boxView = new BoxView()
                {
                    Color = barColor,
                    HeightRequest = totals[i] * scaleFactor,
                    VerticalOptions = LayoutOptions.End
                };
                boxes.Add(boxView);
            }
            grid.Children.Clear();
            grid.Children.AddHorizontal(boxes);
        }
        private void ShowNewDay()
        {
            // Redraws random placeholder bars on the grid from the last drawing call.
            AddBarChart(localGrid);
        }
    }
}
