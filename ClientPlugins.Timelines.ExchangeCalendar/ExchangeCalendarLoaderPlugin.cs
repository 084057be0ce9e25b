/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed. The
 * constructor first registers the three Office 365 service instances. It then builds the day view
 * loader and activity fetcher through the object builder and wires them, together with a timeline
 * factory, an entity factory and an add-timeline wizard view model, under one type name. Names and
 * descriptions are passed as lambdas, so translations are looked up each time they are requested
 * rather than once here.
 */
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        /// <summary>
        /// Translation key for the timeline type's name; the source type uses separate keys for its
        /// name and description.
        /// </summary>
        private const string NameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        private readonly ITranslator translator;

        public ExchangeCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            this.translator = translator;
            // These registrations come before any objectBuilder.Build call in this constructor.
            serviceRegistry.RegisterInstance<Office365Authentication>();
            serviceRegistry.RegisterInstance<Office365CalendarService>();
            serviceRegistry.RegisterInstance<Office365Credentials>();
            // This one loader instance is registered as the day view loader and also supplies the
            // source type's priority below.
            var exchangeCalendarDayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();

            // Multiple instances are allowed, so several Exchange calendar timelines of this type
            // can exist side by side.
            var exchangeCalendarTimelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(NameKey))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(exchangeCalendarTimelineType,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "Exchange Calendar",
                    o => o.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(exchangeCalendarTimelineType);
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                serviceLocator.GetInstance<Wizard.AddExchangeCalendarSourceTimelineViewModel>);

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarDayViewLoader);
            var activityFetcher = objectBuilder.Build<ExchangeCalendarActivityFetcher>();

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, activityFetcher);

            // The source type, timeline type, factories, loader and fetcher are all keyed by
            // TimelineTypeName, and the icon path is relative.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation("ManicTime.SourceTypes.ExchangeCalendar.Name"), exchangeCalendarDayViewLoader.Priority)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("../Timelines/ExchangeCalendar/Exchange32.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.SourceTypes.ExchangeCalendar.Description")));
        }
    }
}
