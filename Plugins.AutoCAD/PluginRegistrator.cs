/*
 * Registers one shared AutoCADRetriever as an IDocumentRetreiver when the plugin host constructs
 * this class with its service registry.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.AutoCAD
{
    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new AutoCADRetriever());
        }
    }
}
