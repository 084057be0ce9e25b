/*
 * Loads Outlook calendar events for the day view on a queued work item and reports them through a
 * callback. Each timeline is read with OutlookCalendarImporter.GetEvents over the requested local
 * time span. onLoadComplete gets a one-entry dictionary per timeline, holding either the result or
 * a null result with the exception.
 */
using Finkit.ManicTime.Client.Views.DayView;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers.DateTimes;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar {
    public class OutlookCalendarDayViewLoader : IDayViewLoader {

        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings) {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns at once and delivers results from the work item, possibly several times per
        /// call. Only the dictionary keys are read, and the timestamp values are ignored.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, 
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete) {
            ThreadHelper.QueueUserWorkItem(delegate {
                try {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys) {
                        try {
                            // The cast throws for any timeline that is not an
                            // OutlookCalendarTimeline, and the catch below then handles that
                            // timeline alone.
                            OutlookCalendarTimeline calendarTimeline = (OutlookCalendarTimeline) timeline;
                            // The day start shift comes from a fresh settings snapshot for each
                            // timeline. The result carries no folders and null as its third
                            // argument.
                            onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> {
                                [timeline] = new DayViewLoadResult(OutlookCalendarImporter.GetEvents(calendarTimeline.OutlookCalendars, 
                                                                                                  calendarTimeline.UseCategories, 
                                                                                                  () => _timelineEntityFactory.Create<Group>(calendarTimeline), 
                                                                                                  () => _timelineEntityFactory.Create<Activity>(calendarTimeline),
                                                                                                  fromLocalTime, toLocalTime, _globalAppSettings.GetSnapshot(null, true).GetDayStartShift()), 
                                                                new Folder[]{}, null)
                            }, null);
                        } catch (Exception ex) {
                            // The failure is logged and reported for this timeline only, with a
                            // null result, and the loop continues with the next timeline.
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new []{timeline}.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
                        }
                    }
                } catch (Exception ex) {
                    // Catches whatever escapes the per-timeline handling, including an exception
                    // thrown by onLoadComplete in that catch, and reports every timeline with a
                    // null result.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), 
                        ex);
                }
            });
        }
    }
}
