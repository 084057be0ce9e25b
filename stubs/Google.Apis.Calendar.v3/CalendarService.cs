// Stand-in for the Google.Apis.Calendar.v3 client library, which no registry serves. Built on the
// served Google.Apis packages, it has only the calendar list and event list reads that the
// calendar plug-in calls; the GOOGLE_CALENDAR_URL setting points it at another server.
using System;
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public override string Name => "calendar";

        public override string BaseUri =>
            Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();

        public CalendarListResource CalendarList { get; }

        public EventsResource Events { get; }
    }

    public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        public override string HttpMethod => "GET";

        protected void AddParameter(string name, string type, bool isRequired = false) =>
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = isRequired });
    }

    public class CalendarListResource
    {
        private readonly IClientService _service;

        public CalendarListResource(IClientService service)
        {
            _service = service;
        }

        public ListRequest List() => new(_service);

        /// <summary>The signed-in user's calendars.</summary>
        public class ListRequest : CalendarRequest<Data.CalendarList>
        {
            /// <summary>
            /// Unlike the library's calendar list request, this one registers no query parameters,
            /// so it has no PageToken, MaxResults, ShowHidden or ShowDeleted to set and cannot ask
            /// for a page after the first.
            /// </summary>
            public ListRequest(IClientService service) : base(service)
            {
            }

            public override string MethodName => "list";

            public override string RestPath => "users/me/calendarList";
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service)
        {
            _service = service;
        }

        public ListRequest List(string calendarId) => new(_service, calendarId);

        /// <summary>One calendar's events that overlap TimeMin to TimeMax.</summary>
        public class ListRequest : CalendarRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public DateTime? TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public DateTime? TimeMax { get; set; }

            /// <summary>Recurring events come as their single occurrences.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            public override string MethodName => "list";

            public override string RestPath => "calendars/{calendarId}/events";

            /// <summary>
            /// The library's events list request also takes parameters such as maxResults, orderBy,
            /// q, timeZone and showDeleted; this stub registers only these five, so no other
            /// parameter can be sent.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
                AddParameter("singleEvents", "query");
                AddParameter("pageToken", "query");
            }
        }
    }
}
