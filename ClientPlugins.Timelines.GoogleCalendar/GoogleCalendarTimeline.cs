/*
 * Defines a calendar timeline type whose settings are not kept in fields but in the base
 * timeline's property bag under string keys. Each accessor reads and writes through that bag, so
 * the values travel with whatever the base type saves.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Finkit.ManicTime.Plugins.Timelines;

    public class GoogleCalendarTimeline : Timeline
    {
        public GoogleCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        /// <summary>
        /// The getter and setter both use the "GroupColor" key, so renaming one without the other
        /// would make reads miss stored values.
        /// </summary>
        public int GroupColor
        {
            get => this.GetPropertyValueOrDefault<int>("GroupColor");
            set => this.Properties["GroupColor"] = value;
        }

        [SuppressMessage("Microsoft.Naming", "CA1819:PropertiesShouldNotReturnArrays", MessageId = "return", Justification = "Needed for Wizard.")]
        public string[] CalendarsToShow
        {
            // This reads the same key the setter writes, so the two strings must stay identical.
            get => this.GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            set => this.Properties["CalendarsToShow"] = value;
        }
    }
}
