/*
 * Registers an Outlook calendar timeline type and matching source type with the client's
 * registries. All registration happens in the plugin's constructor. It also defines the calendar
 * record and a timeline subclass that keeps its selected calendars and a categories flag in the
 * timeline's Properties bag under fixed keys.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarLoaderPlugin
    {
        /// <summary>
        /// The source type and the timeline type use the same identifier string, and each
        /// registration below is keyed by one of these two constants.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
        private readonly ITranslator translator;
        private const string baseResourceName = "ManicTime.Plugin.OutlookCalendar.Name";

        #region Initialization

        public OutlookCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            IObjectBuilder objectBuilder, PluginContext pluginContext)
        {
            this.translator = translator;
            // The display name is passed as a lambda, so the translation is looked up each time
            // the name is requested, not once at construction.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => this.translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Name"))
                .WithAllowMultipleInstances(false);

            // Each call of this factory builds a new timeline. Its default display name comes from
            // the shared timeline type registered on the next line.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, "OutlookCalendar.png", timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => this.translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Name"), 9).WithHelpTopic(WebTopics.HelpAddOutlookTimeline).WithIcon32Path("Images\\Icon32.png").WithGetDescription(() => translator.GetTranslation("OutlookCalendar.Description")));
            // Build runs once here, so one loader instance and one fetcher instance are registered
            // and reused for this source type.
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, objectBuilder.Build<OutlookCalendarDayViewLoader>());
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<OutlookCalendarActivityFetcher>());
            // A method group is passed, so the view model is resolved from the service locator
            // each time the factory is invoked, not during registration.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);
        }
        #endregion
    }

    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        public List<OutlookCalendar> OutlookCalendars
        {
            // When the property is missing or null, a new empty list is written back through the
            // setter and that same instance is returned. Items a caller adds to it on that first
            // read therefore land in Properties.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ?? (OutlookCalendars = new List<OutlookCalendar>());
            set => Properties["OutlookCalendars"] = value;
        }

        public bool UseCategories
        {
            // A nullable read tells a missing value apart from false. When the value is missing,
            // false is stored and returned.
            get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = false);
            set => Properties["UseCategories"] = value;
        }

    }
}
