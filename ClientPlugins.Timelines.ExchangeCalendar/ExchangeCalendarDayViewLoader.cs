/*
 * Loads calendar activities for the day view on queued background work. For each requested
 * timeline it computes that timeline's own end time, calls the fetcher's LoadActivities and
 * reports the result at once. The callback therefore fires once per timeline, each time with a
 * one-entry dictionary. If something throws outside LoadActivities, the callback fires once more
 * with the exception and with every requested timeline mapped to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory, 
            Office365Credentials credentials, 
            Office365CalendarService office365CalendarService, 
            IPE ipe, 
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _globalAppSettings = globalAppSettings;
            _ipe = ipe;
            _office365CalendarService = office365CalendarService;
        }

        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime,
          DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult?>, Exception> onLoadComplete)
        {
            // The work is queued, so BeginLoad returns before any timeline is read and
            // onLoadComplete is invoked from the queued work.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach ((Timeline timeline, object? _) in timelinesWithTimestamps)
                    {
                        Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
                        Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);
                        DayStartShift shift = timeline.When.Day.StartShift;
                        // The same check as the fetcher, for this timeline's period alone.
                        var timelineToLocalTime = toLocalTime;
                        // Widening a per-timeline copy leaves toLocalTime intact, so with two
                        // timelines the second end is not pushed out by 48 hours. For example, an
                        // end of 18:00 becomes 18:00 the next day.
                        if (DateTime.Now.TimeOfDay >= shift)
                        {
                            timelineToLocalTime += new TimeSpan(24, 0, 0);
                        }

                        // LoadActivities catches its own errors, so a failing timeline is reported
                        // with an empty activity array rather than reaching the catch below.
                        var activities = ExchangeCalendarActivityFetcher.LoadActivities(_credentials, _office365CalendarService,
                            _ipe, (ExchangeCalendarTimeline)timeline, groupFactory, activityFactory, fromLocalTime,
                            timelineToLocalTime, shift);

                        // This runs once per timeline and reports that timeline with its own
                        // activities.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult?>
                        {
                            [timeline] = new DayViewLoadResult(activities, new Folder[0], null)
                        }, null);
                    }
                }
                catch (Exception ex)
                {
                    // Only errors outside LoadActivities reach here, such as the
                    // ExchangeCalendarTimeline cast failing or the callback itself throwing.
                    // Timelines already reported then receive a second result, this time null.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult?)null), ex);
                }
            });
        }

        public int Priority => 8;
    }
}
