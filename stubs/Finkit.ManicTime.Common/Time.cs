// Stand-in for the host's settings and day arithmetic (the host program is not part of this
// project). An int date is a day number: days since 0001-01-01. A day may start later than
// midnight by the day start shift, a host setting.
using System;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers.DateTimes;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.Time
{
    public class DayStartShift
    {
        public DayStartShift(int startHour, int startOffsetMinutes)
        {
            StartHour = startHour;
            StartOffsetMinutes = startOffsetMinutes;
        }

        public int StartHour { get; }
        public int StartOffsetMinutes { get; }

        public static implicit operator TimeSpan(DayStartShift shift) => new(shift.StartHour, shift.StartOffsetMinutes, 0);
    }

    public static class IntDateExtensions
    {
        public static int ToIntDate(this DateTime dateTime) => (int)(dateTime.Date.Ticks / TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.Helpers.DateTimes
{
    public static class IntDate
    {
        public static DateTime ToDateTime(int date) => new(date * TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
        /// <summary>The day start shift that the host's settings hold; the start program's "shift" command sets it.</summary>
        public static DayStartShift DayStartShift { get; set; } = new(0, 0);

        public AppSettingsSnapshot GetSnapshot(object user = null, bool includeDefaults = true) => new(DayStartShift);
    }

    public class AppSettingsSnapshot
    {
        private readonly DayStartShift _dayStartShift;

        public AppSettingsSnapshot(DayStartShift dayStartShift)
        {
            _dayStartShift = dayStartShift;
        }

        public DayStartShift GetDayStartShift() => _dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>The moment the given day starts.</summary>
        public static DateTime AsStartDateTime(int date, TimeSpan dayStartShift) => IntDate.ToDateTime(date) + dayStartShift;
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The start of the shifted day that the time falls in: 03:00 on the 5th, with days starting at 06:00, is in the 4th.</summary>
        public static DateTime AsStartDate(this DateTime time, DayStartShift dayStartShift)
        {
            var shift = (TimeSpan)dayStartShift;
            return (time - shift).Date + shift;
        }

        /// <summary>A calendar date (midnight) as the start of that day under the host's day start shift.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime date) => date + (TimeSpan)GlobalAppSettings.DayStartShift;

        /// <summary>The time as the shifted day counts it: 06:00 on a day that starts at 06:00 is its 00:00.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}
