/*
 * Stores an Exchange calendar timeline's settings in the base Properties collection, one entry per
 * property, keyed by the property's own name. Each getter reads through GetPropertyValueOrDefault,
 * and each setter overwrites the entry. The importer reads SerializedTokenCache and
 * ExchangeCalendarId straight from Properties by nameof. Renaming one of these properties
 * therefore changes its key, and values saved under the old name are no longer found.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get { return GetPropertyValueOrDefault<int>(nameof(Color)); }
            set { Properties[nameof(Color)] = value; }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>(nameof(AccessToken)); }
            set { Properties[nameof(AccessToken)] = value; }
        }

        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache)); }
            set { Properties[nameof(SerializedTokenCache)] = value; }
        }

        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc)); }
            set { Properties[nameof(ValidUntilUtc)] = value; }
        }

        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat)); }
            set { Properties[nameof(SerializedTokenCacheFormat)] = value; }
        }

        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId)); }
            set { Properties[nameof(ExchangeCalendarId)] = value; }
        }

        /// <summary>
        /// Only forwards its arguments to the base class; the loader plugin's timeline factory
        /// supplies them.
        /// </summary>
        public ExchangeCalendarTimeline(
            TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
