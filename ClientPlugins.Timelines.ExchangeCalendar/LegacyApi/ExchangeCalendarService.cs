/*
 * Fetches one calendar folder's items for a period from Exchange Web Services and returns them as
 * CalendarItemType objects. GetCalendarItems builds a SOAP FindItem request with a CalendarView
 * bounded by the two times and posts it with the bearer token to the address read once from
 * EXCHANGE_EWS_URL. It waits for the reply and throws on an HTTP failure or a failed response
 * message. Otherwise it maps each CalendarItem element, and ParseTime reads the start and end
 * times as UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

/// <summary>
/// Reads a calendar through Exchange Web Services: one FindItem calendar-view request, signed with
/// the bearer token.
/// </summary>
public static class ExchangeCalendarService
{
    /// <summary>The EWS address, a setting; by default the real service.</summary>
    private static readonly string EwsAddress =
        Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    public static IEnumerable<CalendarItemType> GetCalendarItems(string calendarId, string token, DateTime from, DateTime to)
    {
        // XmlConvert in Utc mode writes the period bounds as UTC, so a local time is converted
        // before it is sent.
        var request = new XDocument(new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XAttribute(XNamespace.Xmlns + "t", Types),
            new XAttribute(XNamespace.Xmlns + "m", Messages),
            new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013"))),
            new XElement(Soap + "Body",
                new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                    new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                    new XElement(Messages + "CalendarView",
                        new XAttribute("StartDate", XmlConvert.ToString(from, XmlDateTimeSerializationMode.Utc)),
                        new XAttribute("EndDate", XmlConvert.ToString(to, XmlDateTimeSerializationMode.Utc))),
                    new XElement(Messages + "ParentFolderIds", new XElement(Types + "FolderId", new XAttribute("Id", calendarId)))))));

        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // .Result blocks the calling thread until the reply arrives; the body is read before the
        // status check so the exception can include it.
        var response = client.PostAsync(EwsAddress, new StringContent(request.ToString(), Encoding.UTF8, "text/xml")).Result;
        var body = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
            throw new Exception($"Unable to retrieve calendar. StatusCode: {response.StatusCode}{Environment.NewLine}{body}");

        // Single needs exactly one FindItemResponseMessage: none or several throw
        // InvalidOperationException, and a body that is not XML makes Parse throw.
        var responseMessage = XDocument.Parse(body).Descendants(Messages + "FindItemResponseMessage").Single();
        // An EWS error can come with HTTP success. Any response class other than Success,
        // including Warning, throws with the server's MessageText.
        if ((string)responseMessage.Attribute("ResponseClass") != "Success")
            throw new Exception("Unable to retrieve calendar: " + (string)responseMessage.Element(Messages + "MessageText"));

        // Explicit XElement casts turn missing elements into null, or false for IsAllDayEvent, and
        // Categories stays null without a Categories element.
        return responseMessage.Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
        {
            ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
            Subject = (string)item.Element(Types + "Subject"),
            Start = ParseTime(item.Element(Types + "Start")),
            End = ParseTime(item.Element(Types + "End")),
            IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
            Location = (string)item.Element(Types + "Location"),
            Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray()
        }).ToArray();
    }

    /// <summary>
    /// AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal shifts one with
    /// an offset and returns Kind Utc. For example, 10:00+02:00 becomes 08:00 UTC.
    /// </summary>
    private static DateTime ParseTime(XElement element) =>
        DateTime.Parse(element.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
