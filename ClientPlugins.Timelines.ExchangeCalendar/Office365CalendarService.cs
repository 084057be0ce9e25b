/*
 * Fetches the signed-in user's calendar events for a time range from the Microsoft Graph
 * calendarView endpoint. Each call to GetCalendarItems first runs VerifyAccessToken, which renews
 * the shared credentials when they expire within five minutes. Renewal uses full authentication if
 * no token cache is stored and a silent refresh otherwise. When a timeline is passed and renewal
 * happened, the new token data is copied onto it and saved through the messaging client.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;
    /// <summary>
    /// Read again after renewal, so the bearer header and UpdateTimeline use whatever values it
    /// holds at that point.
    /// </summary>
    private readonly Office365Credentials _globCredentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;

    public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient)
    {
        _globCredentials = globCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
    }

    /// <summary>The Graph API's base address, a setting; by default the real service.</summary>
    private static readonly string GraphBaseAddress =
        Environment.GetEnvironmentVariable("EXCHANGE_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0/";

    public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to,
        ExchangeCalendarTimeline timeline = null)
    {
        await VerifyAccessToken(timeline).ConfigureAwait(false);

        var token = new AuthenticationHeaderValue("Bearer", _globCredentials.AccessToken);
        // A new client per call carries the JSON Accept header, the agent header and the bearer
        // token set below.
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.Add("client-Agent", "Office365CalendarService");
        client.DefaultRequestHeaders.Authorization = token;
        // Bounds are formatted without an offset or zone suffix, and at most 1000 events come back
        // from this single request; $select trims each event to the listed fields.
        var result = await client.GetAsync(
            $"{GraphBaseAddress}me/calendarView?startDateTime={from:yyyy-MM-dd'T'HH':'mm':'ss}&endDateTime={to:yyyy-MM-dd'T'HH':'mm':'ss}&$top=1000&$select=subject,start,end,attendees,type,categories,isOrganizer,importance,isAllDay,location")
            .ConfigureAwait(false);

        // The body is read before the status check so a failure message can include the service's
        // error text.
        string value = await result.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!result.IsSuccessStatusCode)
            throw new Exception(
                $"Unable to retrieve calendar. StatusCode: {result.StatusCode}{Environment.NewLine}{value}");

        var jsonResult = JToken.Parse(value);

        // The events sit in the response's "value" array and are deserialized with the shared JSON
        // settings.
        var items = JsonConvert.DeserializeObject<Office365CalendarItem[]>(jsonResult["value"].ToString(),
            JsonSettings.Default);

        return items;
    }

    private async Task VerifyAccessToken(ExchangeCalendarTimeline timeline = null)
    {
        // Renewal happens once ValidUntilUtc is less than five minutes away, so a request does not
        // reach the service with a token that expires on the way; until then the stored token is
        // reused as is.
        if (!(_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5))))
            return;

        if (_globCredentials.SerializedTokenCache == null)
            await _authentication.AuthenticateAsync().ConfigureAwait(false);
        else
            await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);

        // Reached only after a renewal, so an unchanged token is never written back to the
        // timeline.
        if (timeline != null)
            UpdateTimeline(timeline);
    }

    private void UpdateTimeline(ExchangeCalendarTimeline timeline)
    {
        // Each element of the cache is cast to int to fill the timeline's array.
        var serializedTokenCache = _globCredentials.SerializedTokenCache.Select(a => (int)a).ToArray();

        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = _globCredentials.ValidUntilUtc.FormatIso8601();
        timeline.SerializedTokenCache = serializedTokenCache;
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
        // .Result blocks until the save finishes, and the returned timestamp is kept on the
        // timeline.
        timeline.Timestamp = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
    }
}
