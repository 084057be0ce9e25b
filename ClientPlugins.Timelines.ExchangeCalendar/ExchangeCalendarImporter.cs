/*
 * Turns a calendar timeline's stored connection settings into activities for a time period.
 * GetEvents picks the data source. When the timeline's properties hold both a token cache and a
 * calendar id, it queries ExchangeCalendarService. Otherwise it needs an Office 365 access token
 * and queries the injected Office365CalendarService. The fetched items go to one of two
 * ToActivities overloads, chosen by item type, which share the same rules: one new group per call,
 * display names built from subject, location and categories, timed items clipped to the period,
 * and all-day items stretched over it as inactive entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup,
            Func<Activity> getNewActivity, DateTime from, DateTime to,
            Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            // Properties are looked up by nameof keys, so these names must match the
            // ExchangeCalendarTimeline properties that wrote them. A token cache without a
            // calendar id falls through to the access-token check below.
            if (timeline.Properties.TryGetValue(nameof(ExchangeCalendarTimeline.SerializedTokenCache), out var savedToken))
            {
                if (timeline.Properties.TryGetValue(nameof(ExchangeCalendarTimeline.ExchangeCalendarId), out var savedCalendarId))
                {
                    // The stored token passes through decryptPassword before use, and items are
                    // fetched for the same from/to range that later clips them.
                    var calendarItems = ExchangeCalendarService.GetCalendarItems((string) savedCalendarId,
                        decryptPassword((string) savedToken), from, to);
                    return ToActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                // Result blocks the calling thread until the asynchronous fetch completes.
                var items = office365CalendarService.GetCalendarItems(from, to, timeline).Result;
                return ToActivities(getNewActivity, getNewGroup, items, from, to, dayStartShift);
            }
            else
            {
                // Reached when neither the token cache and calendar id pair nor an access token is
                // set on the timeline.
                throw new Exception("Exchange calendar type not supported.");
            }
        }

        /// <summary>
        /// Builds activities from Office 365 items. Every timed item is kept; an all-day item only
        /// where the period starts.
        /// </summary>
        private static Activity[] ToActivities(Func<Activity> getNewActivity,
            Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup, Office365CalendarItem[] calendarItems,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();
            // One group is created per call, even for an empty item list, and every activity
            // produced in this call shares it. Its id, name and color are fixed, so groups from
            // different calls carry the same values.
            var group = getNewGroup();
            group.SourceId = "ExchangeCalenderGroup";
            group.DisplayName = "ExchangeCalenderGroup";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(235, 140, 35);
            foreach (var calendarItem in calendarItems)
            {
                // An all-day item starts at midnight of its day, which is the period's start in
                // unshifted time.
                if (!calendarItem.isAllDay ||
                    from.GetShiftedTime(dayStartShift) == calendarItem.start.dateTime)
                {
                    var activity = getNewActivity();
                    activity.SourceId = calendarItem.id;
                    // Example: subject "Review", location "Room 2" and categories Work and Travel
                    // give "Review, Room 2 (Work, Travel)". With no location and no categories the
                    // name is just the subject.
                    activity.DisplayName = calendarItem.subject +
                                           (string.IsNullOrEmpty(calendarItem.location.displayName) ? "" : ", " + calendarItem.location.displayName)
                                           +
                                           (calendarItem.categories != null && calendarItem.categories.Count > 0
                                               ? " (" + string.Join(", ", calendarItem.categories) + ")"
                                               : "");
                    activity.AdditionalData = calendarItem.subject;
                    activity.Group = group;

                    if (!calendarItem.isAllDay)
                    {
                        // Times are converted to local before being compared with from and to, and
                        // the item is clipped to the period. For a period 00:00–24:00 and a
                        // meeting from 23:00 to 01:00 the next day, the activity runs 23:00–24:00.
                        activity.StartTime = (from > calendarItem.start.dateTime.ToLocalTime() ? from : calendarItem.start.dateTime.ToLocalTime());
                        activity.EndTime = (to < calendarItem.end.dateTime.ToLocalTime() ? to : calendarItem.end.dateTime.ToLocalTime());
                    }
                    else
                    {
                        // An all-day item covers the whole requested period and is marked inactive
                        // rather than clipped.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }

                    activities.Add(activity);
                }
            }

            // Output order follows input order, and filtered-out items leave no gap or
            // placeholder.
            return activities.ToArray();
        }

        /// <summary>
        /// Same mapping for legacy Exchange items; here an all-day start is converted to local time
        /// before the match against the period start.
        /// </summary>
        private static Activity[] ToActivities(Func<Activity> getNewActivity,
            Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from,
            DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();
            var group = getNewGroup();
            group.DisplayName = "ExchangeCalenderGroup";
            group.Color = ColorHelper.RgbValuesToColor(235, 140, 35);
            group.SourceId = "ExchangeCalenderGroup";
            group.DisplayKey = group.DisplayName;
            foreach (var calendarItem in calendarItems)
            {
                if (!calendarItem.IsAllDayEvent ||
                    from.GetShiftedTime(dayStartShift) == calendarItem.Start.ToLocalTime())
                {
                    var activity = getNewActivity();
                    // The source id comes from the nested ItemId rather than a flat id field as in
                    // the Office 365 overload.
                    activity.SourceId = calendarItem.ItemId.Id;
                    activity.DisplayName = calendarItem.Subject +
                                           (string.IsNullOrEmpty(calendarItem.Location) ? "" : ", " + calendarItem.Location)
                                           + (calendarItem.Categories != null && calendarItem.Categories.Length > 0
                                               ? " (" + string.Join(", ", calendarItem.Categories) + ")"
                                               : "");
                    activity.AdditionalData = calendarItem.Subject;
                    activity.Group = group;
                    if (!calendarItem.IsAllDayEvent)
                    {
                        // Same clipping as the Office 365 overload, using Start and End converted
                        // to local time.
                        activity.StartTime = (from > calendarItem.Start.ToLocalTime()
                            ? from
                            : calendarItem.Start.ToLocalTime());
                        activity.EndTime = (to < calendarItem.End.ToLocalTime()
                            ? to
                            : calendarItem.End.ToLocalTime());
                    }
                    else
                    {
                        // All-day items again span the whole period as inactive activities.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }

                    activities.Add(activity);
                }
            }

            return activities.ToArray();
        }
    }
}
