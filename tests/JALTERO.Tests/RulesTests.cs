/*
 * Tests the Utility date helpers and the way alerts and device sessions are bucketed into per-day
 * or per-hour slots. It also checks the stacked bar heights from the chart control registered by
 * the Android head, and the duration text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALTERO.ControlPages;
using JALTERO.Model;
using JALTERO.Utilities;
using Xamarin.Forms;
using Xunit;

namespace JALTERO.Tests
{
    public class RulesTests
    {
        [Fact]
        public void MonthAndDayPeriods()
        {
            // 2024 is a leap year; this is the last second of February 29.
            var t = new DateTime(2024, 2, 29, 23, 59, 59);
            Assert.Equal(new DateTime(2024, 2, 1), Utility.FIND_START_TIME_IN_MONTH(t));
            // A month's end is the first instant of the next month, so the end is exclusive;
            // December rolls into January of the next year.
            Assert.Equal(new DateTime(2024, 3, 1), Utility.FIND_END_TIME_IN_MONTH(t));
            Assert.Equal(29, Utility.FIND_DAYS_IN_MONTH(t));
            Assert.Equal(new DateTime(2025, 1, 1), Utility.FIND_END_TIME_IN_MONTH(new DateTime(2024, 12, 31)));
            Assert.Equal(new DateTime(2024, 2, 29), Utility.FIND_START_TIME_IN_DAY(t));
            // A day's end is the next midnight.
            Assert.Equal(new DateTime(2024, 3, 1), Utility.FIND_END_TIME_IN_DAY(t));
            Assert.Equal("29.02.2024", Utility.FIND_DAY_MONTH_YEAR_TEXT_STRING(t));
        }

        // A month period: one slot per day with the alerts' rest seconds; -1 where no alert fell; the end is outside
        [Fact]
        public void AlertSecondsPerDayOfAMonth()
        {
            DateTime start = new DateTime(2024, 2, 1), end = new DateTime(2024, 3, 1);
            var alerts = new List<MuscleActivityAlert>
            {
                new MuscleActivityAlert { AlertTime = start, RestTime = 10 },
                new MuscleActivityAlert { AlertTime = new DateTime(2024, 2, 3, 8, 0, 0), RestTime = 30 },
                new MuscleActivityAlert { AlertTime = new DateTime(2024, 2, 3, 23, 59, 0), RestTime = 15 },
                new MuscleActivityAlert { AlertTime = new DateTime(2024, 2, 29, 12, 0, 0), RestTime = 0 },
                new MuscleActivityAlert { AlertTime = end, RestTime = 99 },
                new MuscleActivityAlert { AlertTime = start.AddSeconds(-1), RestTime = 99 },
            };
            // Traced: day 1 holds 10 from the alert at start. Day 3 sums 30 and 15 to 45, since
            // 23:59 is still February 3. Day 29 holds 0, which differs from -1, so a zero-second
            // alert still marks its day. The alerts at end and one second before start fall
            // outside, leaving 29 - 3 = 26 slots at -1.
            double[] data = Utility.FIND_DATA_IN_TIME_PERIOD(start, end, alerts);
            Assert.Equal(29, data.Length);
            Assert.Equal(10, data[0]);
            Assert.Equal(45, data[2]);
            Assert.Equal(0, data[28]);
            Assert.Equal(26, data.Count(d => d == -1));
        }

        // A day period: one slot per hour with the sessions' seconds
        [Fact]
        public void UseSecondsPerHourOfADay()
        {
            DateTime start = new DateTime(2024, 3, 31), end = start.AddDays(1);
            var uses = new List<DeviceUsageDbItem>
            {
                new DeviceUsageDbItem { SessionStart = start.AddHours(8.5), SessionDurationSec = 600 },
                new DeviceUsageDbItem { SessionStart = start.AddHours(8.99), SessionDurationSec = 60 },
                new DeviceUsageDbItem { SessionStart = end.AddMinutes(-1), SessionDurationSec = 5 },
                new DeviceUsageDbItem { SessionStart = end, SessionDurationSec = 99 },
            };
            // 08:30 and about 08:59 both fall in hour 8, giving 600 + 60 = 660. 23:59 falls in
            // hour 23 with 5, and the session at end is outside, so 24 - 2 = 22 slots stay at -1.
            double[] data = Utility.FIND_DATA_IN_TIME_PERIOD(start, end, uses);
            Assert.Equal(24, data.Length);
            Assert.Equal(660, data[8]);
            Assert.Equal(5, data[23]);
            Assert.Equal(22, data.Count(d => d == -1));
        }

        // Stacked bars: one bar per entry, as high as the sum of the entry's series
        [Fact]
        public void StackedBarsSumEachEntrysSeries()
        {
            Assert.NotNull(typeof(JALTERO.Droid.MainActivity)); // the Android head registers the chart control
            var chart = DependencyService.Get<IBarChartControl>();
            var grid = new Grid { HeightRequest = 100 };
            double[][] data = { new double[] { 1, 2 }, new double[] { 3, 4 }, new double[] { 0, 5 } };
            // The method is looked up by name on the registered implementation and given the data
            // and the grid that receives one child per bar.
            chart.GetType().GetMethod("SetBarChartData2d").Invoke(chart, new object[] { data, grid });
            double[] heights = grid.Children.Select(b => b.HeightRequest).ToArray();
            // Heights are scaled so the first bar reads 3, which makes the check independent of
            // the control's own scale. Sums 1+2, 3+4 and 0+5 give 3, 7 and 5. Rounding to 9 digits
            // absorbs floating-point error.
            Assert.Equal(new[] { 3.0, 7, 5 }, heights.Select(h => Math.Round(h / heights[0] * 3, 9)));
        }

        [Theory]
        [InlineData(5, "0:00:05")]
        [InlineData(93784, "26:03:04")]
        public void TimeSpanText(int seconds, string text)
        {
            // 93784 s is 26 h 3 min 4 s: hours don't wrap into days and aren't padded, while
            // minutes and seconds take two digits.
            Assert.Equal(text, Utility.CREATE_STRING_FROM_TIME_SPAN(new TimeSpan(0, 0, seconds)));
        }
    }
}
