/*
 * Reads calendars and appointments from a running Outlook through late-bound COM calls, made
 * through Wrap so that members are bound by name at run time. GetCalendarFolders walks every
 * store's folder tree and keeps the appointment folders. GetAllCalendarFolders lists their names
 * and entry IDs, and GetEvents matches the chosen calendars to them by entry ID. NewGroup builds
 * every group through the factory: one per calendar and, with categories, one per category name
 * shared by all calendars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar {
    /// <summary>
    /// Reads calendar folders and appointments from the running Outlook, late-bound, and maps the
    /// appointments to activities as the Exchange importer does.
    /// </summary>
    public static class OutlookCalendarImporter {
        /// <summary>
        /// Outlook's DefaultItemType value for a folder of appointments.
        /// </summary>
        private const int OlAppointmentItem = 1;

        public static OutlookCalendarFolder[] GetAllCalendarFolders() {
            return GetCalendarFolders()
                .Select(f => new OutlookCalendarFolder { Name = Wrap(f).Name, Id = Wrap(f).EntryID })
                .ToArray();
        }

        /// <summary>
        /// Appointments of the chosen calendars that overlap the period. Timed ones are clipped to the
        /// period; an all-day one spans it, inactive, and is kept only where the period starts. Each
        /// calendar is a group, or with useCategories each category is, an item with no category
        /// staying in its calendar's group.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> calendars, bool useCategories,
            Func<Group> groupFactory, Func<Activity> activityFactory, DateTime from, DateTime to, TimeSpan dayStartShift) {
            var folders = GetCalendarFolders().ToDictionary(f => (string) Wrap(f).EntryID);
            var categoryGroups = new Dictionary<string, Group>();
            var activities = new List<Activity>();
            // Chosen calendars that Outlook no longer has are skipped without error.
            foreach (var calendar in calendars.Where(c => folders.ContainsKey(c.OutlookCalendarId))) {
                var calendarGroup = NewGroup(groupFactory, calendar.OutlookCalendarId, calendar.Name, calendar.Color);
                foreach (object item in Wrap(folders[calendar.OutlookCalendarId]).Items) {
                    var appointment = Wrap(item);
                    DateTime start = appointment.Start;
                    DateTime end = appointment.End;
                    bool isAllDay = appointment.AllDayEvent;
                    // Keeps items overlapping the half-open period, so one ending exactly at from
                    // or starting at to is dropped. An all-day item is kept only when its start
                    // equals from shifted by dayStartShift, even if it overlaps otherwise.
                    if (start >= to || end <= from || (isAllDay && start != from.GetShiftedTime(dayStartShift)))
                        continue;

                    // Outlook stores categories as one comma-separated string: "Work, , Travel"
                    // gives Work and Travel, and null gives none.
                    string[] categories = ((string) appointment.Categories ?? "")
                        .Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
                    string location = appointment.Location;
                    var activity = activityFactory();
                    activity.SourceId = appointment.EntryID;
                    // Subject Review, location Room 2 and categories Work and Travel give "Review,
                    // Room 2 (Work, Travel)"; AdditionalData keeps the bare subject.
                    activity.DisplayName = appointment.Subject +
                                           (string.IsNullOrEmpty(location) ? "" : ", " + location) +
                                           (categories.Length > 0 ? " (" + string.Join(", ", categories) + ")" : "");
                    activity.AdditionalData = appointment.Subject;
                    // Only the first category chooses the group, and that group keeps the colour
                    // of the calendar that first created it.
                    activity.Group = useCategories && categories.Length > 0
                        ? categoryGroups.TryGetValue(categories[0], out var group)
                            ? group
                            : categoryGroups[categories[0]] = NewGroup(groupFactory, categories[0], categories[0], calendar.Color)
                        : calendarGroup;
                    // A timed item of 9:00–11:00 in a period starting at 10:00 is clipped to
                    // 10:00–11:00. An all-day item spans the whole period and is marked inactive.
                    activity.StartTime = isAllDay ? from : (from > start ? from : start);
                    activity.EndTime = isAllDay ? to : (to < end ? to : end);
                    activity.IsActive = !isAllDay;
                    activities.Add(activity);
                }
            }

            return activities.ToArray();
        }

        private static Group NewGroup(Func<Group> groupFactory, string sourceId, string name, int color) {
            var group = groupFactory();
            group.SourceId = sourceId;
            group.DisplayName = name;
            group.DisplayKey = name;
            group.Color = color;
            return group;
        }

        /// <summary>Every folder of every store, at any depth, that holds appointments.</summary>
        private static List<object> GetCalendarFolders() {
            // GetActiveObject only attaches to a running Outlook and throws a COMException when
            // there is none.
            var mapi = Wrap(MarshalEx.GetActiveObject("Outlook.Application")).GetNamespace("MAPI");
            var calendars = new List<object>();
            // Folders are pushed in reverse so they pop in Outlook's order, which gives a
            // pre-order walk.
            var pending = new Stack<object>(((IEnumerable<object>) Wrap(mapi).Folders).Reverse());
            while (pending.Count > 0) {
                var folder = pending.Pop();
                // Folders that are not calendars are still searched, so calendars nested under
                // mail folders are found.
                if (Wrap(folder).DefaultItemType == OlAppointmentItem)
                    calendars.Add(folder);
                foreach (object child in ((IEnumerable<object>) Wrap(folder).Folders).Reverse())
                    pending.Push(child);
            }

            return calendars;
        }

        private static dynamic Wrap(object comObject) => ReflectionDynamicWrapperExtension.As(comObject);
    }
}
