// Stand-in for the Google.Apis.Calendar.v3 client library's data types (see CalendarService.cs):
// the fields that the calendar plug-in reads, under the API's JSON names.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public abstract class Response : IDirectResponseSchema
    {
        public string ETag { get; set; }
    }

    public class CalendarList : Response
    {
        [JsonProperty("items")]
        public IList<CalendarListEntry> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class CalendarListEntry : Response
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        /// <summary>The calendar's colour as "#rrggbb".</summary>
        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }
    }

    public class Events : Response
    {
        [JsonProperty("items")]
        public IList<Event> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class Event : Response
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("start")]
        public EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public EventDateTime End { get; set; }
    }

    /// <summary>A timed event has DateTime (in local time); an all-day one has only Date, "yyyy-MM-dd".</summary>
    public class EventDateTime
    {
        private DateTime? _dateTime;

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("dateTime")]
        public DateTime? DateTime
        {
            get => _dateTime;
            set => _dateTime = value?.ToLocalTime();
        }
    }
}
