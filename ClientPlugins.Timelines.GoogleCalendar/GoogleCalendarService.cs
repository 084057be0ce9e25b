/*
 * Signs in to Google Calendar for each timeline and reads that account's calendar list and events.
 * GetCredentialsAsync has to run once for a timeline before either read works, because
 * CreateService only reuses the token it stored. Each read builds a fresh CalendarService and
 * disposes it when done. Client secrets are read again from the content folder on every sign-in
 * and every service creation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Signs in to Google per timeline and reads its calendars. The token of each sign-in is stored
/// under the timeline's key in the content folder; reads use that stored token and never start a
/// sign-in of their own.
/// </summary>
public class GoogleCalendarService
{
    private const string ClientSecretsFileName = "GoogleCalendarClientSecrets.json";
    private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };

    private readonly string contentDir;
    private readonly FileDataStore tokenStore;

    public GoogleCalendarService(string contentDir)
    {
        this.contentDir = contentDir;
        // With the second argument true, the token folder path is used as given, here inside the
        // content folder, and not placed under the user's application data.
        tokenStore = new FileDataStore(Path.Combine(contentDir, "GoogleCalendarTokens"), true);
    }

    /// <summary>Interactive sign-in in the browser; the token is stored under the timeline key.</summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        // The timeline key is the user name given to the broker, so the token it obtains is saved
        // in tokenStore under that key.
        return GoogleWebAuthorizationBroker.AuthorizeAsync(LoadClientSecrets(), Scopes, timelineKey, cancellationToken, tokenStore);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using var service = await CreateService(timelineKey);
        var calendars = await service.CalendarList.List().ExecuteAsync();
        // IsChecked is left false; only id, title and colour come from Google.
        return calendars.Items.Select(c => new GoogleCalendarListItem
        {
            Id = c.Id,
            Title = c.Summary,
            Color = ParseColor(c.BackgroundColor)
        }).ToArray();
    }

    /// <summary>One group per calendar asked for, with its events that overlap the period.</summary>
    public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        using var service = await CreateService(timelineKey);
        // The calendar list supplies titles and colours; an asked-for id missing from it gets its
        // own id as title and colour 0.
        var calendars = (await service.CalendarList.List().ExecuteAsync()).Items.ToDictionary(c => c.Id);
        var groups = new CalendarGroup[calendarIds.Length];
        for (var i = 0; i < calendarIds.Length; i++)
        {
            var request = service.Events.List(calendarIds[i]);
            request.TimeMin = from;
            request.TimeMax = to;
            // Recurring events are expanded into their single occurrences, so each occurrence in
            // the period becomes its own CalendarEvent.
            request.SingleEvents = true;
            var events = await request.ExecuteAsync();
            var calendar = calendars.GetValueOrDefault(calendarIds[i]);
            groups[i] = new CalendarGroup
            {
                Id = calendarIds[i],
                Title = calendar?.Summary ?? calendarIds[i],
                Color = ParseColor(calendar?.BackgroundColor),
                CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
            };
        }

        return groups;
    }

    private async Task<CalendarService> CreateService(string timelineKey)
    {
        // With no stored token this throws rather than opening a browser sign-in.
        var token = await tokenStore.GetAsync<TokenResponse>(timelineKey)
                    ?? throw new InvalidOperationException("Google Calendar is not signed in for this timeline.");
        // The flow shares tokenStore, so a refreshed token is written back under the same timeline
        // key.
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = LoadClientSecrets(),
            Scopes = Scopes,
            DataStore = tokenStore
        });
        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = new UserCredential(flow, timelineKey, token),
            ApplicationName = "GoogleCalendarTimeline"
        });
    }

    private ClientSecrets LoadClientSecrets() =>
        GoogleClientSecrets.FromFile(Path.Combine(contentDir, ClientSecretsFileName)).Secrets;

    /// <summary>"#rrggbb" as the host's colour value; no colour is black.</summary>
    private static int ParseColor(string color) =>
        string.IsNullOrEmpty(color) ? 0 : int.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
}
