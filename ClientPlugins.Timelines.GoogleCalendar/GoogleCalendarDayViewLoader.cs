/*
 * Loads Google Calendar activities for the day view on a worker thread and reports each timeline
 * to the callback separately. For every requested timeline it casts the key to
 * GoogleCalendarTimeline, asks the importer for that calendar's events in the local time range,
 * and wraps them in a DayViewLoadResult with an empty folder list. A failure on one timeline
 * reports null plus the exception for that timeline only, and the loop moves on to the next. The
 * dictionary's timestamp values are never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // The work runs off the caller's thread, so onLoadComplete is invoked from a worker
        // thread, once per timeline rather than once for the batch.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // The value lambda runs inside ToDictionary, so a failed cast or an
                        // importer exception reaches the inner catch below.
                        onLoadComplete(new[] { timeline }.ToDictionary(x => x, _ =>
                        {
                            return new DayViewLoadResult(
                                googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
                                    () => this.timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
                                    () => this.timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timeline),
                                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                                    fromLocalTime,
                                    toLocalTime),
                                new Finkit.ManicTime.Plugins.Folders.Folder[0],
                                null);
                        }), null);
                    }
                    catch (Exception e)
                    {
                        // Reports only this timeline as failed, leaving the others to load.
                        onLoadComplete(new[] { timeline }.ToDictionary(x => x, _ => (DayViewLoadResult)null), e);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only when an exception escapes the per-timeline handling, for example
                // one thrown by onLoadComplete inside the inner catch; every timeline is then
                // reported with a null result, including ones already delivered.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(x => x, _ => (DayViewLoadResult)null), e);
            }
        });
    }
}
