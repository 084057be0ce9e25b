/*
 * The plugin's constructor wires the Google Calendar timeline into the host. It registers the
 * importer and a calendar service built on the plugin's content directory. It then registers the
 * activity fetcher, the timeline type, the day-view loader, factories for timelines, entities and
 * the add-timeline view model, and finally the source type, all keyed by the same type-name
 * string.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Ioc;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string TranslationPrefix = "ManicTime.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// All work happens in the constructor, so every registration is made once, when the host
        /// builds the plugin.
        /// </summary>
        public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();
            // The service is built directly with the plugin's content directory rather than
            // through the object builder, then registered as a ready instance.
            var googleCalendarService = new GoogleCalendarService(pluginContext.ContentDir);
            serviceRegistry.RegisterInstance(googleCalendarService);
            // The fetcher is built once here and shared for every fetch under this source type
            // name.
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
            // One timeline type serves as both source and timeline name; the timeline factory below
            // captures this same instance, so it must exist before that registration.
            var timelineType = new TimelineType(pluginContext.Spec,
                SourceTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Name.Timeline"))
                .WithAllowMultipleInstances(false);
            // Multiple instances are switched off, so only one timeline of this type is allowed.
            timelineTypeRegistry.RegisterTimeline(timelineType);
            var googleCalendarDayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, googleCalendarDayViewLoader);
            // Each call creates a new timeline that reuses the single timelineType instance, the
            // fixed name "Google Calendar" and a display name taken from the timeline type's
            // default.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(SourceTypeName, () => new GoogleCalendarTimeline(timelineType, SourceTypeName, "Google Calendar", t => t.TimelineType.GetDefaultDisplayName()));
            // Timeline entities for this type are created as SingleGroupActivity objects.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(SourceTypeName, () => new SingleGroupActivity());

            // The view model is resolved from the service locator each time the factory runs, not
            // at registration.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, () => serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>());

            // The source type gets a translated name and description, a help topic and an icon
            // resource path, and is registered last.
            var defaultSourceType = new SourceType(SourceTypeName, () => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Name"), true)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithIcon32Path("/ClientPlugins.Timelines.GoogleCalendar;component/Resources/Google_Calendar_Icon.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description"));
            sourceTypeRegistry.RegisterSourceType(defaultSourceType);
        }
    }
}
