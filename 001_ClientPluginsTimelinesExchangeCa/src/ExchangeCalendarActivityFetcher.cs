using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Plugins.TimelineSource.Panels;
using Finkit.ManicTime.Client.Plugins.TimelineSource.Panels.DataSets;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Activity fetcher for one calendar timeline. Appointments come from the Office 365 calendar
    /// service and are returned ordered by end time.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _iIpe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory, 
            Office365Credentials credentials, 
            Office365CalendarService office365CalenderService,
            IPE iIpe, 
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _globalAppSettings = globalAppSettings;
            _iIpe = iIpe;
            _office365CalenderService = office365CalenderService;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query,
          bool matchAdditionalData)
        {
            Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);
            DayStartShift shift = timeline.When.Day.StartShift;

            // The hour and the minute are compared separately. With a shift of 6:30, the time 7:10
            // fails because 10 < 30. 8:45 passes and widens the range by one day.
            if (DateTime.Now.Minute >= 0 + shift.StartOffsetMinutes && DateTime.Now.Hour >= 0 + shift.StartHour)
            {
                // endDate is an int date, and adding 1 takes the query one day further.
                endDate += 1;
            }

            // ToArray forces the whole download before sorting starts. Load errors are logged, not
            // thrown, so a failed call can yield fewer appointments or none.
            var activities = _office365CalenderService.LoadExternalCalendarAppointments(_credentials,
                timeline.Key, startDate, endDate, null, error => _iIpe.LogError(false, error)).ToArray();

            // Results are sorted by EndTime whatever order the service returns them in.
            foreach (Activity a in activities.OrderBy(a => a.EndTime))
            {
                yield return a;
            }
        }
    }
}
