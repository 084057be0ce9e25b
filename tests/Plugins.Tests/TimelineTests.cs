using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Plugins.Tests;

[Collection("host")]
public class TimelineTests
{
    /// <summary>
    /// Each command gives the type, the first day and the last day, up to the trailing space. The
    /// tests append the timeline's properties as a JSON object.
    /// </summary>
    private const string Exchange = "timeline ManicTime/ExchangeCalendar 2026-12-14 2026-12-15 ";
    private const string Google = "timeline ManicTime/GoogleCalendar 2026-12-14 2026-12-15 ";
    private const string Outlook = "timeline ManicTime/OutlookCalendar 2026-12-14 2026-12-15 ";
    /// <summary>
    /// The OutlookCalendars value used by the Outlook tests. One test trims its closing bracket to
    /// append a third calendar.
    /// </summary>
    private const string TwoOutlookCalendars = """[{"Name":"Calendar","Color":255,"OutlookCalendarId":"cal-1"},{"Name":"Team","Color":65280,"OutlookCalendarId":"cal-2"}]""";

    private readonly HostFixture _host;

    public TimelineTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public void ExchangeOffice365TimelineListsMeetingsAndAllDayItems()
    {
        // The Office 365 form: an access token valid until 2099 and an empty token cache. The
        // expired-token test below shows that an old ValidUntilUtc leads to a failed sign-in
        // instead.
        var (output, errors) = _host.Run(Exchange + """{"AccessToken":"abc","ValidUntilUtc":"2099-01-01T00:00:00+00:00","SerializedTokenCache":[]}""");
        var (fetcher, dayView) = Split(output);
        foreach (var part in new[] { fetcher, dayView })
        {
            Assert.Contains("2026-12-14 09:00 - 2026-12-14 09:30 | ExchangeCalenderGroup | Standup, Room 4 (Team)", part);
            // A meeting that crosses midnight prints as one activity in both sections.
            Assert.Contains("2026-12-14 22:00 - 2026-12-15 02:00 | ExchangeCalenderGroup | Release night", part);
            Assert.Contains("| Conference, Berlin | inactive", part);
            // Holiday and Next week are in the server data, but neither may appear in either
            // section.
            Assert.DoesNotContain("Holiday", part);
            Assert.DoesNotContain("Next week", part);
        }

        // In the fetcher's output the all-day item spans both days asked for, from 14th 00:00 to
        // 16th 00:00.
        Assert.Contains("2026-12-14 00:00 - 2026-12-16 00:00 | ExchangeCalenderGroup | Conference, Berlin | inactive", fetcher);
        Assert.Equal("", errors);
    }

    [Fact]
    public void ExchangeLegacyTimelineReadsThroughExchangeWebServices()
    {
        // The legacy form: the token cache is a string, and ExchangeCalendarId names the folder
        // looked up under "ews" in the server data.
        var (output, errors) = _host.Run(Exchange + """{"SerializedTokenCache":"YWJj","ExchangeCalendarId":"AAMkCalendar1"}""");
        var (fetcher, dayView) = Split(output);
        foreach (var part in new[] { fetcher, dayView })
        {
            Assert.Contains("2026-12-14 10:00 - 2026-12-14 11:00 | ExchangeCalenderGroup | Budget, Room 2 (Finance)", part);
            Assert.Contains("| Offsite | inactive", part);
        }

        Assert.Equal("", errors);

        (output, errors) = _host.Run(Exchange + """{"SerializedTokenCache":"YWJj","ExchangeCalendarId":"unknown"}""");
        Assert.Equal("fetcher:\nday view:\n", output.Replace("\r", ""));
        Assert.Contains("The specified folder could not be found", errors);
    }

    [Fact]
    public void ExchangeErrorsAreLoggedAndGiveNoActivities()
    {
        // The token expired and the sign-in service can't be reached.
        var (output, errors) = _host.Run(Exchange + """{"AccessToken":"abc","ValidUntilUtc":"2020-01-01T00:00:00+00:00","SerializedTokenCache":[]}""");
        Assert.Equal("fetcher:\nday view:\n", output.Replace("\r", ""));
        Assert.Contains("Msal", errors);

        (output, errors) = _host.Run(Exchange + "{}");
        Assert.Equal("fetcher:\nday view:\n", output.Replace("\r", ""));
        Assert.Contains("Exchange calendar type not supported.", errors);
    }

    [Fact]
    public void ExchangeDayViewReportsEachTimelineWithItsOwnActivities()
    {
        // Two timelines of the same type, one in each form, are loaded in one call to check that
        // their results stay apart.
        var office = Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        office.Properties["AccessToken"] = "abc";
        office.Properties["ValidUntilUtc"] = "2099-01-01T00:00:00+00:00";
        office.Properties["SerializedTokenCache"] = new int[0];
        var legacy = Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        legacy.Properties["SerializedTokenCache"] = "YWJj";
        legacy.Properties["ExchangeCalendarId"] = "AAMkCalendar1";

        var results = Load(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, office, legacy);

        // One result for each timeline, each holding only the events of its own source.
        Assert.Equal(2, results.Count);
        Assert.Contains(results[office].Activities, a => a.DisplayName == "Release night");
        Assert.DoesNotContain(results[office].Activities, a => a.DisplayName.StartsWith("Budget"));
        Assert.Contains(results[legacy].Activities, a => a.DisplayName.StartsWith("Budget"));
        Assert.DoesNotContain(results[legacy].Activities, a => a.DisplayName == "Release night");
    }

    [Fact]
    public void GoogleTimelineGivesEachCalendarItsOwnGroup()
    {
        // key1 matches the token file the fixture wrote, and CalendarsToShow picks the calendars
        // by id. Their events show under the groups Work and Family.
        var (output, errors) = _host.Run(Google + """{"TimelineKey":"key1","CalendarsToShow":["work","family"]}""");
        var (fetcher, dayView) = Split(output);
        foreach (var part in new[] { fetcher, dayView })
        {
            Assert.Contains("2026-12-14 13:00 - 2026-12-14 14:00 | Work | Planning (Room 1)", part);
            Assert.Contains("2026-12-15 08:00 - 2026-12-15 08:15 | Work | Sync", part);
            Assert.Contains("2026-12-15 18:00 - 2026-12-15 20:00 | Family | Dinner (Home)", part);
        }

        // An all-day event that covers a whole day asked for is left out; a shorter one is inactive.
        Assert.DoesNotContain("Trip", fetcher);
        // The day view keeps Trip as one inactive day.
        Assert.Contains("2026-12-14 00:00 - 2026-12-15 00:00 | Work | Trip | inactive", dayView);
        Assert.Equal("", errors);
    }

    [Fact]
    public void GoogleErrorsAreReportedForTheirTimelineAlone()
    {
        // Three timelines in one load: one that works, one naming a calendar id the server does
        // not know, and one whose key has no token file.
        var good = Create("ManicTime/GoogleCalendar");
        good.Properties["TimelineKey"] = "key1";
        good.Properties["CalendarsToShow"] = new[] { "family" };
        var unknownCalendar = Create("ManicTime/GoogleCalendar");
        unknownCalendar.Properties["TimelineKey"] = "key1";
        unknownCalendar.Properties["CalendarsToShow"] = new[] { "nope" };
        var notSignedIn = Create("ManicTime/GoogleCalendar");
        notSignedIn.Properties["TimelineKey"] = "no-token";
        notSignedIn.Properties["CalendarsToShow"] = new[] { "work" };
        var errors = new Dictionary<Timeline, System.Exception>();

        var results = Load("ManicTime/GoogleCalendar", errors, good, unknownCalendar, notSignedIn);

        // The family calendar alone gives only Dinner (Home).
        Assert.Equal("Dinner (Home)", Assert.Single(results[good].Activities).DisplayName);
        Assert.Null(results[unknownCalendar]);
        Assert.Contains("NotFound", errors[unknownCalendar].ToString());
        Assert.Null(results[notSignedIn]);
        Assert.Contains("not signed in", errors[notSignedIn].ToString());
    }

    [Fact]
    public void OutlookTimelineGroupsAppointmentsByCalendarOrCategory()
    {
        // $$ makes single braces literal in the raw string. TrimEnd(']') drops the array's closing
        // bracket so a third calendar, cal-9, can be appended. That id is not in the Outlook data,
        // and the empty error text shows it causes no failure.
        var (output, errors) = _host.Run(Outlook + $$"""{"OutlookCalendars":{{TwoOutlookCalendars.TrimEnd(']')}},{"Name":"Gone","OutlookCalendarId":"cal-9"}]}""");
        var (fetcher, dayView) = Split(output);
        Assert.Contains("2026-12-14 09:00 - 2026-12-14 09:30 | Calendar | Standup, Room 4 (Team)", fetcher);
        // Late runs 23:00 to 01:00. The fetcher splits it at midnight into two activities, while
        // the day view keeps it whole, as checked below.
        Assert.Contains("2026-12-14 23:00 - 2026-12-15 00:00 | Calendar | Late", fetcher);
        Assert.Contains("2026-12-15 00:00 - 2026-12-15 01:00 | Calendar | Late", fetcher);
        // The all-day Holiday is inactive in the fetcher's output and is left out of the day view.
        Assert.Contains("2026-12-15 00:00 - 2026-12-16 00:00 | Calendar | Holiday | inactive", fetcher);
        Assert.Contains("2026-12-15 14:00 - 2026-12-15 15:00 | Team | Review (Team, Blue)", fetcher);
        Assert.Contains("2026-12-14 23:00 - 2026-12-15 01:00 | Calendar | Late", dayView);
        Assert.DoesNotContain("Holiday", dayView);
        Assert.Equal("", errors);

        (output, _) = _host.Run(Outlook + $$"""{"UseCategories":true,"OutlookCalendars":{{TwoOutlookCalendars}}}""");
        Assert.Contains("2026-12-14 09:00 - 2026-12-14 09:30 | Team | Standup, Room 4 (Team)", output);
        Assert.Contains("2026-12-14 23:00 - 2026-12-15 00:00 | Calendar | Late", output);
        Assert.Contains("2026-12-15 14:00 - 2026-12-15 15:00 | Team | Review (Team, Blue)", output);
    }

    [Fact]
    public void OutlookDaysStartAtTheDayStartShift()
    {
        // The day start shift is a global setting, so the finally block puts it back to 0:00 for
        // the other tests on the shared host.
        _host.Run("shift 6:00");
        try
        {
            var (fetcher, _) = Split(_host.Run(Outlook + $$"""{"OutlookCalendars":{{TwoOutlookCalendars}}}""").Output);
            // With days starting at 06:00, the 14th runs from 14th 06:00 to 15th 06:00. Late, from
            // 23:00 to 01:00, falls inside that one day and is not split.
            Assert.Contains("2026-12-14 23:00 - 2026-12-15 01:00 | Calendar | Late", fetcher);
            // The all-day Holiday on the 15th now covers the shifted day, from 15th 06:00 to 16th
            // 06:00.
            Assert.Contains("2026-12-15 06:00 - 2026-12-16 06:00 | Calendar | Holiday | inactive", fetcher);
        }
        finally
        {
            _host.Run("shift 0:00");
        }
    }

    [Fact]
    public void OutlookWithoutDataLogsTheErrorAndAnswers()
    {
        var dataFile = System.Environment.GetEnvironmentVariable("OUTLOOK_DATA_FILE");
        System.Environment.SetEnvironmentVariable("OUTLOOK_DATA_FILE", "/nonexistent/outlook.json");
        try
        {
            var (output, errors) = _host.Run(Outlook + $$"""{"OutlookCalendars":{{TwoOutlookCalendars}}}""");
            // Both sections are empty, but the day view still reports, since "no answer" is not
            // printed. The error names the missing file.
            Assert.Equal("fetcher:\nday view:\n", output.Replace("\r", ""));
            Assert.Contains("outlook.json", errors);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("OUTLOOK_DATA_FILE", dataFile);
        }
    }

    [Fact]
    public void OutlookWizardListsCalendarFoldersWithTheEditedTimelinesChecked()
    {
        // The wizard view model comes from the registry's factory for the Outlook type. The edited
        // timeline holds only the Team calendar, cal-2.
        var wizard = (AddOutlookCalendarSourceTimelineViewModel)_host.Host.Registry.AddTimelineViewModelFactories["ManicTime/OutlookCalendar"]();
        var edited = (OutlookCalendarTimeline)Create("ManicTime/OutlookCalendar");
        edited.OutlookCalendars = new List<OutlookCalendar> { new() { Name = "Team", OutlookCalendarId = "cal-2" } };
        wizard.State.EditedTimeline = edited;

        // Lists the calendar folders from the Outlook data. Only the one the edited timeline holds
        // comes out checked.
        wizard.OnViewLoaded(false);

        Assert.Equal(new[] { "Calendar cal-1 False", "Team cal-2 True" },
            wizard.OutlookCalendars.Select(c => $"{c.OutlookCalendarFolder.Name} {c.OutlookCalendarFolder.Id} {c.IsChecked}"));
    }

    private Timeline Create(string type) => _host.Host.Registry.TimelineFactories[type]();

    /// <summary>
    /// For callers that do not check errors: the errors go into a dictionary that is thrown away.
    /// </summary>
    private Dictionary<Timeline, DayViewLoadResult> Load(string type, params Timeline[] timelines) =>
        Load(type, new Dictionary<Timeline, System.Exception>(), timelines);

    /// <summary>Asks the type's day view loader for 2026-12-14 and -15 and waits for every timeline's report.</summary>
    private Dictionary<Timeline, DayViewLoadResult> Load(string type, Dictionary<Timeline, System.Exception> errors, params Timeline[] timelines)
    {
        var results = new Dictionary<Timeline, DayViewLoadResult>();
        // One count per timeline. Each reported timeline signals once, so the wait ends when all
        // are reported, whether they come in one callback or in several.
        using var done = new CountdownEvent(timelines.Length);
        _host.Host.Registry.DayViewLoaders[type].BeginLoad(timelines.ToDictionary(t => t, t => (object)null),
            new System.DateTime(2026, 12, 14), new System.DateTime(2026, 12, 16), (loaded, error) =>
            {
                // The lock guards results and errors, since callbacks may run on other threads.
                lock (results)
                {
                    foreach (var (timeline, result) in loaded)
                    {
                        results[timeline] = result;
                        // An error given with a callback is recorded for every timeline in that
                        // callback.
                        if (error != null)
                            errors[timeline] = error;
                        done.Signal();
                    }
                }
            });
        // False after 30 seconds means some timeline never reported, and the test fails.
        Assert.True(done.Wait(30_000));
        return results;
    }

    private static (string Fetcher, string DayView) Split(string output)
    {
        // Everything before the "day view:" header is the fetcher's part, and the header with what
        // follows is the day view's.
        var dayView = output.IndexOf("day view:", System.StringComparison.Ordinal);
        return (output[..dayView], output[dayView..]);
    }
}
