/*
 * Supplies a timeline's calendar activities for a range of day numbers. Enumerate turns the start
 * and end days into local start times using the timeline's day start shift, and widens the end by
 * one day once the current time of day has reached that shift. It then hands the period to
 * LoadActivities, which the day view loader also calls. LoadActivities copies the timeline's
 * stored token into the shared credentials when one is present, then asks ExchangeCalendarImporter
 * for events. The importer builds groups and activities through factories bound to the timeline,
 * and Enumerate yields the result ordered by end time.
 */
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
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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

        /// <summary>
        /// Because this is an iterator, nothing in the body runs, including the download, until the
        /// caller first enumerates the result.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query,
          bool matchAdditionalData)
        {
            // Both factories capture this timeline, so every Group or Activity they create is made
            // for it.
            Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);
            // The shift serves as a time of day in the comparison below and as the TimeSpan passed
            // on to LoadActivities.
            DayStartShift shift = timeline.When.Day.StartShift;

            // Once today's shifted day has started, the range is widened by one day.
            if (DateTime.Now.TimeOfDay >= shift)
            {
                // With a 04:00 shift, a call at 03:30 keeps endDate as given, while a call at
                // 04:00 or later adds one day.
                endDate += 1;
            }

            // The whole download finishes before sorting starts. Load errors are logged, not
            // thrown, so a failed call yields no appointments.
            var activities = LoadActivities(_credentials, _office365CalendarService, _ipe, (ExchangeCalendarTimeline)timeline,
                groupFactory, activityFactory, WindowsDayStartShiftHelper.AsStartDateTime(startDate, shift),
                WindowsDayStartShiftHelper.AsStartDateTime(endDate, shift), shift);

            // OrderBy is stable, so activities with equal end times keep the order the importer
            // returned.
            foreach (Activity a in activities.OrderBy(a => a.EndTime))
            {
                yield return a;
            }
        }

        /// <summary>
        /// Restores the timeline's saved sign-in into the shared credentials, then imports its items
        /// for the period; an error is logged and gives no activities.
        /// </summary>
        internal static Activity[] LoadActivities(Office365Credentials credentials, Office365CalendarService service,
            IPE ipe, ExchangeCalendarTimeline timeline, Func<Group> groupFactory, Func<Activity> activityFactory,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            try
            {
                // Without a stored token the shared credentials are left as they are, and the
                // import uses whatever they already hold.
                if (timeline.AccessToken != null)
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                // DecryptPassword is passed as a delegate, so any decryption happens inside the
                // importer.
                return ExchangeCalendarImporter.GetEvents(timeline, groupFactory, activityFactory, from, to, service,
                    PasswordHelper.DecryptPassword, dayStartShift);
            }
            catch (Exception error)
            {
                // A failed credential restore lands here too, and callers cannot tell it from a
                // period with no events.
                ipe.LogError(false, error);
                return new Activity[0];
            }
        }
    }
}
