/*
 * Drives a single-page wizard step that adds or edits an Exchange calendar timeline using Office
 * 365 authentication. The constructor sets defaults for a new timeline. When an existing timeline
 * is being edited, OnViewLoaded copies its title, interval and stored token into the page and the
 * shared credentials, then runs the connection test at once. TestConnection refreshes the token
 * and fetches today's calendar items, exposing success or the caught exception through bound
 * properties. Finishing goes through CanMoveToNextPage, which checks the interval on the UI thread
 * and reports whether SaveTimeline succeeded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Authentication _authenticator;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// True for a new timeline and false once an existing one is loaded; passed to
    /// RefreshTokenSilentlyAsync on every test.
    /// </summary>
    private bool _firstConnect;
    private string _updateInterval;
    private string _title;
    private bool _connectionStatusVisible;
    private bool _isAuthSuccess;
    private Exception _error;
    public DelegateCommand TestConnectionCommand { get; set; }
    /// <summary>
    /// Each setter returns early on an equal value, so change notifications fire only on a real
    /// change.
    /// </summary>
    public string UpdateInterval { get => _updateInterval; set { if (_updateInterval == value) return; _updateInterval = value; OnPropertyChanged(nameof(UpdateInterval)); } }
    public string Title { get => _title; set { if (_title == value) return; _title = value; OnPropertyChanged(nameof(Title)); } }
    public bool ConnectionStatusVisible { get => _connectionStatusVisible; set { if (_connectionStatusVisible == value) return; _connectionStatusVisible = value; OnPropertyChanged(nameof(ConnectionStatusVisible)); } }
    public bool IsAuthSuccess { get => _isAuthSuccess; set { if (_isAuthSuccess == value) return; _isAuthSuccess = value; OnPropertyChanged(nameof(IsAuthSuccess)); } }
    public Exception Error { get => _error; set { if (_error == value) return; _error = value; OnPropertyChanged(nameof(Error)); } }

    public AddExchangeCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365Authentication authentication,
        Office365CalendarService office365CalendarService,
        IPE ipe,
        GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _authenticator = authentication;
        _office365CalendarService = office365CalendarService;
        _ipe = ipe;
        _globalAppSettings = globalAppSettings;
        
        // Name and Title start from the same translated text; OnViewLoaded may later replace
        // Title.
        Name = Translation.Current[Constants.Name];
        Title = Translation.Current[Constants.Name];
        UpdateInterval = UpdateMinimalTime;
        HelpTopic = WebTopics.HelpAddExchangeTimeline;
        _firstConnect = true;
        IsAuthSuccess = false;

        // CanExecute is fixed to true, so the test button stays enabled even while a test is
        // running.
        TestConnectionCommand = new DelegateCommand(TestConnection)
        {
            CanExecute = true,
        };
    }
    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        // A null EditedTimeline means a new timeline is being added, so the constructor defaults
        // stay in place and no automatic test runs.
        if (State.EditedTimeline is null)
            return;

        Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Translations_ExchangeCalendar.Calendar] : State.EditedTimeline.DisplayName;

        // The cast assumes the edited timeline is an ExchangeCalendarTimeline; any other type
        // throws InvalidCastException here.
        var existingTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
        // Turns the stored TimeSpan into whole seconds as text: a 5-minute interval becomes "300",
        // while 90.5 seconds becomes "90.5", which CanMoveToNext later rejects and resets.
        UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
        if (existingTimeline.AccessToken != null)
        {
            _credentials.SetGlobalCredentialsFromTimelineOptions(existingTimeline);
        }
        // Cleared before the test so that editing an existing timeline passes false to the token
        // refresh.
        _firstConnect = false;
        
        TestConnection();
    }

    private async void TestConnection()
    {
        // Clears the previous result first, so an old error stays hidden while a new attempt runs.
        Error = null;
        ConnectionStatusVisible = false;
        try
        {
            await _authenticator.RefreshTokenSilentlyAsync(_firstConnect).ConfigureAwait(false);
            // Requests only today's items, with the same start and end date, as a probe that the
            // token actually works against the calendar.
            await _office365CalendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);
            IsAuthSuccess = true;
        }
        catch (Exception exc)
        {
            // A failure from either the token refresh or the calendar request lands here and is
            // stored for display, logged and shown, and success is cleared.
            Error = exc;
            ApplicationLog.WriteError(exc);
            ConnectionStatusVisible = true;
            IsAuthSuccess = false;
        }
    }

    /// <summary>
    /// Runs on a worker thread, but CanMoveToNext sends its work back to the UI dispatcher because
    /// it reads and writes bound properties.
    /// </summary>
    public override Task<bool> CanMoveToNextPage() => Task.Run(() => CanMoveToNext());

    /// <summary>
    /// Uses the edited timeline's color, or a fixed RGB default when a new timeline is being
    /// created.
    /// </summary>
    private int GetColor() => State.EditedTimeline is not null
        ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color
        : ColorHelper.RgbValuesToColor(47, 117, 181);

    /// <summary>
    /// Null together with IsLastPage being true makes this the wizard's only page.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;
    private bool CanMoveToNext() => Application.Current.Dispatcher.Invoke(() =>
    {
        // An empty or non-integer interval, such as "abc", is replaced with UpdateMinimalTime; a
        // value like "300" is kept as it is.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            UpdateInterval = UpdateMinimalTime;
        // Save failure shows the connection status area and keeps the wizard open.
        if (SaveTimeline())
            return true;

        ConnectionStatusVisible = true;
        return false;
    });
}
