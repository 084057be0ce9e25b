// Stand-in for the outside calendar servers that the calendar plug-ins read: Microsoft Graph's
// calendarView (under /graph/v1.0/), Exchange Web Services' FindItem (/ews/Exchange.asmx) and the
// Google Calendar API v3's calendar list and event list (/google/calendar/v3/). It answers from the
// JSON data file given as its argument, on localhost at the port of STUB_SERVER_PORT (29380 by
// default), and refuses a request that carries no bearer token.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Servers;

public static class Program
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    public static void Main(string[] args)
    {
        var port = Environment.GetEnvironmentVariable("STUB_SERVER_PORT") ?? "29380";
        Start(JObject.Parse(File.ReadAllText(args[0])), port);
        Console.WriteLine($"stand-in servers on http://localhost:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts answering on localhost at the port, on a background thread.</summary>
    public static HttpListener Start(JObject data, string port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        new Thread(() => Serve(listener, data)) { IsBackground = true }.Start();
        return listener;
    }

    private static void Serve(HttpListener listener, JObject data)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (HttpListenerException)
            {
                return;
            }

            try
            {
                var (status, contentType, body) = Answer(data, context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                Console.Error.WriteLine("error: " + e.Message);
            }

            context.Response.Close();
        }
    }

    private static (int, string, string) Answer(JObject data, HttpListenerRequest request)
    {
        var authorization = request.Headers["Authorization"] ?? "";
        // Any token that is not empty is accepted here; the real services also check that the
        // token is valid and refuse one that is not.
        if (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length)
            return (401, "application/json", "{\"error\":\"a bearer token is required\"}");

        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        if (path == "/graph/v1.0/me/calendarView")
            return (200, "application/json", GraphCalendarView(data, Time(query["startDateTime"]), Time(query["endDateTime"]), query["$select"]));
        if (path == "/ews/Exchange.asmx")
            return (200, "text/xml", EwsFindItem(data, XDocument.Load(request.InputStream)));
        if (path == "/google/calendar/v3/users/me/calendarList")
            return (200, "application/json", new JObject { ["items"] = new JArray(Calendars(data).Select(c => new JObject
            {
                ["id"] = c["id"], ["summary"] = c["summary"], ["backgroundColor"] = c["backgroundColor"]
            })) }.ToString());
        const string eventsPrefix = "/google/calendar/v3/calendars/";
        if (path.StartsWith(eventsPrefix) && path.EndsWith("/events"))
        {
            var id = Uri.UnescapeDataString(path[eventsPrefix.Length..^"/events".Length]);
            var calendar = Calendars(data).FirstOrDefault(c => (string)c["id"] == id);
            if (calendar == null)
                return (404, "application/json", "{\"error\":{\"code\":404,\"message\":\"Not Found\"}}");
            return (200, "application/json", GoogleEvents(calendar, Time(query["timeMin"]), Time(query["timeMax"]), query["singleEvents"] == "true"));
        }

        return (404, "text/plain", "not found");
    }

    /// <summary>Events that overlap the range, with id and the selected fields only (all without $select).</summary>
    private static string GraphCalendarView(JObject data, DateTime from, DateTime to, string select)
    {
        var fields = select?.Split(',').Append("id").ToHashSet();
        // Every overlapping event comes back in this one response with no @odata.nextLink, where
        // Graph pages its results; query options other than the range and $select are ignored
        // here.
        var events = ((JArray)data["graph"] ?? new JArray()).Cast<JObject>()
            .Where(e => Overlaps(Time((string)e["start"]?["dateTime"]), Time((string)e["end"]?["dateTime"]), from, to))
            .Select(e => new JObject(e.Properties().Where(p => fields == null || fields.Contains(p.Name))));
        return new JObject { ["value"] = new JArray(events) }.ToString();
    }

    /// <summary>The items of the folder asked for that overlap the calendar view; an unknown folder is an error.</summary>
    private static string EwsFindItem(JObject data, XDocument request)
    {
        // Only a FindItem body with exactly one CalendarView and one FolderId is understood; any
        // other body throws here and gets status 400, where Exchange Web Services also takes other
        // views and distinguished folder ids.
        var view = request.Descendants(Messages + "CalendarView").Single();
        var folderId = (string)request.Descendants(Types + "FolderId").Single().Attribute("Id");
        var items = (JArray)data["ews"]?[folderId];
        XElement message;
        if (items == null)
        {
            message = new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
                new XElement(Messages + "MessageText", "The specified folder could not be found in the store."),
                new XElement(Messages + "ResponseCode", "ErrorFolderNotFound"));
        }
        else
        {
            var from = Time((string)view.Attribute("StartDate"));
            var to = Time((string)view.Attribute("EndDate"));
            message = new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                new XElement(Messages + "ResponseCode", "NoError"),
                new XElement(Messages + "RootFolder", new XElement(Types + "Items", items
                    .Where(i => Overlaps(Time((string)i["Start"]), Time((string)i["End"]), from, to))
                    .Select(i => new XElement(Types + "CalendarItem",
                        new XElement(Types + "ItemId", new XAttribute("Id", (string)i["Id"])),
                        new XElement(Types + "Subject", (string)i["Subject"]),
                        new XElement(Types + "Start", (string)i["Start"]),
                        new XElement(Types + "End", (string)i["End"]),
                        new XElement(Types + "IsAllDayEvent", ((bool?)i["IsAllDayEvent"] ?? false) ? "true" : "false"),
                        i["Location"] == null ? null : new XElement(Types + "Location", (string)i["Location"]),
                        i["Categories"] == null ? null : new XElement(Types + "Categories",
                            i["Categories"].Select(c => new XElement(Types + "String", (string)c))))))));
        }

        return new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages", message))))).ToString();
    }

    /// <summary>
    /// The calendar's events that overlap the range; occurrences of a recurring event (those with a
    /// recurringEventId) come only when single events are asked for.
    /// </summary>
    private static string GoogleEvents(JToken calendar, DateTime from, DateTime to, bool singleEvents)
    {
        // All matching events come in one page with no nextPageToken, and options such as
        // maxResults or orderBy are ignored, where Google pages its results.
        var events = ((JArray)calendar["events"] ?? new JArray())
            .Where(e => singleEvents || e["recurringEventId"] == null)
            .Where(e => Overlaps(GoogleTime(e["start"]), GoogleTime(e["end"]), from, to));
        return new JObject { ["items"] = new JArray(events) }.ToString();
    }

    private static JToken[] Calendars(JObject data) => ((JArray)data["google"] ?? new JArray()).ToArray();

    private static DateTime GoogleTime(JToken time) => Time((string)time["dateTime"] ?? (string)time["date"]);

    private static bool Overlaps(DateTime start, DateTime end, DateTime from, DateTime to) => start < to && end > from;

    /// <summary>A time as UTC; one without an offset is taken as UTC, as Graph does.</summary>
    private static DateTime Time(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
