/*
 * Turns the calendar service's per-calendar event lists into day-view activities. GetEvents waits
 * for the service result and builds one group per returned calendar from its title, color and id.
 * It then builds one activity per event, skipping all-day events that cover the whole requested
 * range and clipping the rest to from..to. Group and activity instances come from the caller's
 * factory delegates, so they belong to whichever timeline the caller bound those delegates to.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarImporter(
        GoogleCalendarService googleCalendarService,
        GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // .Result blocks until the service task completes; a faulted task throws an
        // AggregateException here, which the day-view loader catches and reports.
        return this.googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(calendarGroup =>
            {
                var group = createGroup();

                group.DisplayName = calendarGroup.Title;
                group.DisplayKey = group.DisplayName;
                group.Color = calendarGroup.Color;
                group.SourceId = calendarGroup.Id;

                // The settings snapshot is read once per calendar, inside SelectMany, rather than
                // once per call.
                var extendedDayStart = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

                // An all-day event is dropped only when its unshifted start is at or before from's
                // shifted start date and its end at or after to's; all-day events covering only
                // part of the range are kept.
                return calendarGroup.CalendarEvents
                    .Where(calendarEvent =>
                        //Filter out calendar events that are all day events and happen and in line with DayStart periods.
                        !(calendarEvent.IsAllDay && (calendarEvent.StartTime.FromUnshiftedDateTime() <= from.AsStartDate(extendedDayStart) && calendarEvent.EndTime.FromUnshiftedDateTime() >= to.AsStartDate(extendedDayStart))))
                    .Select(calendarEvent =>
                    {
                        var activity = createActivity();

                        activity.SourceId = calendarEvent.Id;
                        activity.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location) ? $" ({calendarEvent.Location})" : string.Empty);
                        activity.Group = group;
                        activity.AdditionalData = calendarEvent.Description;
                        // All-day events that survive the filter become inactive activities.
                        activity.IsActive = !calendarEvent.IsAllDay;
                        // Clipping example: an event from 08:00 to 10:00 in a range of 09:00 to
                        // 17:00 yields an activity from 09:00 to 10:00.
                        activity.StartTime = from > calendarEvent.StartTime ? from : calendarEvent.StartTime;
                        activity.EndTime = to < calendarEvent.EndTime ? to : calendarEvent.EndTime;

                        return activity;
                    });
            }).ToArray();
    }
}
