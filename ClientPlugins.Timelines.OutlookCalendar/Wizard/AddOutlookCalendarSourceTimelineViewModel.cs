/*
 * Wizard page where the user picks Outlook calendar folders, a title, an update interval in
 * seconds and whether categories are used, and which then creates or edits an Outlook calendar
 * timeline in the shared wizard state. OnViewLoaded fills the folder list on first load and, when
 * editing, restores the saved selection and settings. CanMoveToNextPage runs on the UI dispatcher,
 * normalizes the interval and calls Connect. Connect does a trial import of today's events, then
 * adds or updates the timeline in State. A failed Connect shows the connection status, and any
 * exception is exposed through Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;
    private string updateInterval;
    private string title;
    /// <summary>
    /// Every folder found in Outlook is listed; the IsChecked flag on each item marks which ones go
    /// into the timeline.
    /// </summary>
    private List<OutlookCalendarModelItem> outlookCalendars;
    private Exception error;
    private bool connectionStatusVisible;
    private bool useCategories;

    public string UpdateInterval
    {
        get => updateInterval;
        set
        {
            if (updateInterval == value)
            {
                return;
            }

            updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
            {
                return;
            }

            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => outlookCalendars;
        set
        {
            if (outlookCalendars == value)
            {
                return;
            }

            outlookCalendars = value;
            OnPropertyChanged(nameof(OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value)
            {
                return;
            }

            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value)
            {
                return;
            }

            error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// False when the list is null or holds one folder. It has no setter, so OnViewLoaded raises
    /// its change notification by hand.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars?.Count > 1;

    public bool UseCategories
    {
        get => useCategories;
        set
        {
            if (useCategories == value)
            {
                return;
            }

            useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineFactory = timelineFactory;
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
        Name = Translation.Current["Outlook Calendar"];
        Title = Translation.Current["Outlook Calendar"];
        // The interval text is in seconds, since Connect passes it to TimeSpan.FromSeconds.
        UpdateInterval = "30";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        if (!isReloaded)
        {
            var calendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = calendarFolders
                .Select(x => new OutlookCalendarModelItem { OutlookCalendarFolder = x })
                .ToList();

            // A single folder is preselected so the user can go on without ticking it.
            if (OutlookCalendars.Count == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            // Edit mode assumes the edited timeline is an OutlookCalendarTimeline and checks every
            // folder whose Id matches a stored OutlookCalendarId.
            if (State.EditedTimeline != null)
            {
                OutlookCalendars
                    .Where(x => ((OutlookCalendarTimeline) State.EditedTimeline).OutlookCalendars
                        .Any(c => c.OutlookCalendarId == x.OutlookCalendarFolder.Id))
                    .Each(x => x.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[StringKeys.Untitled]
                    : State.EditedTimeline.DisplayName;
                // A stored interval of 30 minutes shows as "1800".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline) State.EditedTimeline).UseCategories;
            }
        }

        base.OnViewLoaded(isReloaded);

        // Raised after the list may have been replaced, including on reloads.
        OnPropertyChanged(nameof(MultipleCalendars));
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The body runs on the UI thread because it reads and writes bound properties. Task.Run
        // only keeps the caller from blocking while it waits.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
        {
            // Text such as "abc" resets to "30" here, so int.Parse in Connect gets a number.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "30";
            }

            var canMove = Connect();

            if (canMove)
            {
                return true;
            }

            ConnectionStatusVisible = true;
            return false;
        }));
    }

    /// <summary>
    /// Keeps the colour already saved for this calendar when editing; new calendars get a fixed
    /// default colour. Duplicate saved ids make SingleOrDefault throw, which ends in Connect's
    /// catch.
    /// </summary>
    private int GetColor(string calendarId)
    {
        if (State.EditedTimeline != null)
        {
            var calendar = ((OutlookCalendarTimeline) State.EditedTimeline).OutlookCalendars
                .SingleOrDefault(x => x.OutlookCalendarId == calendarId);

            if (calendar != null)
            {
                return calendar.Color;
            }
        }
        
        return ColorHelper.RgbValuesToColor(0x32, 0x5C, 0x9D);
    }

    private bool Connect()
    {
        try
        {
            // The factory lambdas capture the variable, not its current null value. Entities
            // created during GetEvents therefore see the timeline assigned below.
            OutlookCalendarTimeline timeline = null;
            Func<Group> group = () => timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activity = () => timelineEntityFactory.Create<Activity>(timeline);

            var outlookCalendars = OutlookCalendars
                .Where(x => x.IsChecked).Select(
                    x => new OutlookCalendar
                    {
                        Name = x.OutlookCalendarFolder.Name, 
                        OutlookCalendarId = x.OutlookCalendarFolder.Id,
                        Color = GetColor(x.OutlookCalendarFolder.Id)
                    })
                .ToList();
            
            // With nothing checked the page refuses to advance, but Error is left unchanged.
            if (outlookCalendars.Count == 0)
            {
                return false;
            }

            var isCreatingNewSource = State.EditedTimeline == null;

            if (isCreatingNewSource)
            {
                timeline = (OutlookCalendarTimeline) timelineFactory.Create(OutlookCalendarLoaderPlugin.TimelineTypeName, "Outlook Calendar");
                timeline.SourceTypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
            }
            else
            {
                timeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            // An empty title falls back to the default timeline title.
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title :
                Translation.Current[StringKeys.DefaultTimelineTitle];
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                ? 30
                : int.Parse(UpdateInterval));

            // The trial import covers today, from midnight to the next midnight, with the user's
            // day start shift. Its result is discarded, and any exception it throws lands in the
            // catch, which blocks the wizard.
            var now = Clock.Now();
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories, group, activity,
                now.Date, now.AddDays(1).Date, dayStartShift);
            
            // The timeline is changed only after the import succeeds. An edited timeline is the
            // same object as State.EditedTimeline, so the fields set above already touch it before
            // this point.
            timeline.OutlookCalendars = outlookCalendars;
            timeline.UseCategories = UseCategories;
            timeline.SourceAddress = "";

            // New timelines are added to State, while edited ones are passed to UpdateTimeline.
            if (isCreatingNewSource)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }
        
            return true;
        }
        catch (Exception e)
        {
            // Any exception is kept for the view, and CanMoveToNextPage then shows the connection
            // status.
            Error = e;
            return false;
        }
    }

    /// <summary>
    /// This is the wizard's only page, so finishing here ends it and there is no next page.
    /// </summary>
    public override bool IsLastPage => true;
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
}
