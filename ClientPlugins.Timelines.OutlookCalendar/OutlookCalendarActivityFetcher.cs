/*
 * Supplies Outlook calendar activities for a range of dates by walking the days backwards from
 * endDate to startDate. Each day is fetched through OutlookCalendarImporter.GetEvents and yielded
 * with the latest end time first, so the whole sequence runs from latest to earliest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar {
    public class OutlookCalendarActivityFetcher : IActivityFetcher {

        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings) {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, 
            string query, bool matchAdditionalData) {
            // The iterator body runs lazily, so this settings snapshot is taken when enumeration
            // starts, and one shift serves every day in the range.
            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, true).GetDayStartShift();
            // Counts down, and yields nothing if startDate is greater than endDate. With startDate
            // 5 and endDate 7, the days come out as 7, 6, 5.
            for (int date = endDate; date >= startDate; date--) {
                OutlookCalendarTimeline calendarTimeline = (OutlookCalendarTimeline) timeline;
                // The query window runs from the shifted start of this date to the shifted start
                // of the next date, and the factories create groups and activities tied to this
                // timeline.
                Activity[] events = OutlookCalendarImporter.GetEvents(calendarTimeline.OutlookCalendars,
                    calendarTimeline.UseCategories, () => _timelineEntityFactory.Create<Group>(calendarTimeline), 
                    () => _timelineEntityFactory.Create<Activity>(calendarTimeline), 
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), 
                    WindowsDayStartShiftHelper.AsStartDateTime(date + 1, dayStartShift),
                    dayStartShift);
                foreach (Activity activity in events.OrderByDescending(a => a.EndTime)) {
                    yield return activity;
                }
            }
        }
    }
}
