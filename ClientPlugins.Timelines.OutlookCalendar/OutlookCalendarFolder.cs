using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar {
    /// <summary>
    /// Calendar folder.
    /// </summary>
    public class OutlookCalendarFolder {

        /// <summary>
        /// Gets or sets the display name of this folder.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the id of this folder.
        /// </summary>
        public string Id { get; set; }
    }
}
