/*
 * Lists calendar activities for a timeline one day at a time, newest day first. For each date from
 * the end date back to the start date, it asks the importer for that day's events and yields them
 * sorted by end time, latest first. The day's window is set by the configured day start shift.
 * Groups and activities are made through factory delegates bound to the timeline.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            bool matchAdditionalData)
        {
            // The shift is read once, when enumeration begins, and every day in the loop uses that
            // same value.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Counting down yields the most recent day first; if startDate is greater than
            // endDate, nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                Func<Group> groupProvider = () => _timelineEntityFactory.Create<Group>(timeline);
                Func<Activity> activityProvider = () => _timelineEntityFactory.Create<Activity>(timeline);
                // The timeline must be a GoogleCalendarTimeline for these casts to succeed; the
                // window runs from this date's shifted start to the next date's shifted start.
                var events = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, 
                    groupProvider, activityProvider, ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsStartDateTime(date + 1, dayStartShift));

                // Sorting within each day keeps the output newest-first overall, matching the
                // reverse order of the days.
                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
