using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
	[Plugin]
	public class PluginRegistrator
	{
		/// <summary>
		/// Both services are created once, here, and handed to the registry as ready instances.
		/// </summary>
		public PluginRegistrator(IServiceRegistry serviceRegistry)
		{
			// Register a document retreiver implementation.
			serviceRegistry.RegisterInstance<IDocumentRetreiver>(new SocketDocumentRetreiver());

			// Register a status provider implementation.
			serviceRegistry.RegisterInstance<IApplicationStatusProvider>(new SocketStatusProvider());
		}
	}
}
