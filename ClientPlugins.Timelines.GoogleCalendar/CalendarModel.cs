/*
 * Plain model types for calendar data: a CalendarGroup holds one calendar's id, title, color and
 * its events, and CalendarEvent.FromGoogleEvent copies a single Google API Event into a
 * CalendarEvent.
 */
using System;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public bool IsAllDay { get; set; }

        /// <summary>
        /// An event is treated as all-day when Start.DateTime is null, and its start is then parsed
        /// from the date-only Start.Date string in "yyyy-MM-dd" form with the invariant culture,
        /// giving midnight of that day. The end is decided separately by End.DateTime, so a timed
        /// start with a date-only end is still converted.
        /// </summary>
        public static CalendarEvent FromGoogleEvent(Event googleEvent)
        {
            return new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
                IsAllDay = googleEvent.Start.DateTime == null,
                StartTime = googleEvent.Start.DateTime == null
                    ? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : googleEvent.Start.DateTime.Value,
                EndTime = googleEvent.End.DateTime == null
                    ? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : googleEvent.End.DateTime.Value,
            };
        }
    }
}
