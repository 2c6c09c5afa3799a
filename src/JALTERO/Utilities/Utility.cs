using System;
using System.Collections.Generic;
using JALTERO.Model;

namespace JALTERO.Utilities
{
    ///time periods and chart data for the history pages
    public static class Utility
    {
        public static DateTime FIND_START_TIME_IN_MONTH(DateTime time)
        {
            return new DateTime(time.Year, time.Month, 1);
        }

        public static DateTime FIND_END_TIME_IN_MONTH(DateTime time)
        {
            // The end is exclusive, the first moment of the next month. Any day in March gives 1
            // April, 00:00.
            return FIND_START_TIME_IN_MONTH(time).AddMonths(1);
        }

        public static string FIND_MONTH_YEAR_TEXT_STRING(DateTime time)
        {
            // The month name follows the current culture.
            return time.ToString("MMMM yyyy");
        }

        public static int FIND_DAYS_IN_MONTH(DateTime time)
        {
            return DateTime.DaysInMonth(time.Year, time.Month);
        }

        public static DateTime FIND_START_TIME_IN_DAY(DateTime time)
        {
            return time.Date;
        }

        public static DateTime FIND_END_TIME_IN_DAY(DateTime time)
        {
            // The end is exclusive, midnight starting the next day.
            return time.Date.AddDays(1);
        }

        public static string FIND_DAY_MONTH_YEAR_TEXT_STRING(DateTime time)
        {
            return time.ToString("dd.MM.yyyy");
        }

        ///alert seconds per slot (per hour of a day period, per day of a longer period); -1 where no alert fell
        public static double[] FIND_DATA_IN_TIME_PERIOD(DateTime start, DateTime end, List<MuscleActivityAlert> list)
        {
            var data = CreateSlots(start, end);
            foreach (var item in list)
            {
                AddToSlot(data, start, end, item.AlertTime, item.RestTime);
            }
            return data;
        }

        ///session seconds per slot (per hour of a day period, per day of a longer period); -1 where no session started
        public static double[] FIND_DATA_IN_TIME_PERIOD(DateTime start, DateTime end, List<DeviceUsageDbItem> list)
        {
            var data = CreateSlots(start, end);
            foreach (var item in list)
            {
                AddToSlot(data, start, end, item.SessionStart, item.SessionDurationSec);
            }
            return data;
        }

        // Notes when a therapy (heat, TENS, massage) goes on, and adds the time it was on to its total when it goes off.
        public static void COUNT_USAGE_TIME(bool on, ref DateTime start, ref double seconds)
        {
            // DateTime.MinValue means "not running". A repeated on is ignored, so the first start
            // is kept, and an off while not running adds nothing.
            if (on && start == DateTime.MinValue)
            {
                start = DateTime.Now;
            }
            else if (!on && start != DateTime.MinValue)
            {
                seconds += DateTime.Now.Subtract(start).TotalSeconds;
                start = DateTime.MinValue;
            }
        }

        public static string CREATE_STRING_FROM_TIME_SPAN(TimeSpan span)
        {
            // Hours do not wrap at 24: 26.5 hours gives "26:30:00".
            return string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
        }

        private static TimeSpan SlotLength(DateTime start, DateTime end)
        {
            // A period of exactly one day uses hourly slots (24). Anything longer uses daily
            // slots, so a 30-day month gives 30.
            return (end - start).TotalDays > 1 ? TimeSpan.FromDays(1) : TimeSpan.FromHours(1);
        }

        private static double[] CreateSlots(DateTime start, DateTime end)
        {
            // The slot count is rounded to the nearest whole number: 24 hours gives 24 slots.
            var data = new double[(int)Math.Round((end - start).Ticks / (double)SlotLength(start, end).Ticks)];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = -1;
            }
            return data;
        }

        private static void AddToSlot(double[] data, DateTime start, DateTime end, DateTime time, double seconds)
        {
            // The end is exclusive, and entries outside the period are dropped.
            if (time < start || time >= end)
            {
                return;
            }
            int slot = (int)((time - start).Ticks / SlotLength(start, end).Ticks);
            // -1 marks an empty slot, so the first entry replaces it rather than adding to it.
            // Entries of 30 s and 20 s give 50, not 49.
            data[slot] = data[slot] < 0 ? seconds : data[slot] + seconds;
        }
    }
}
