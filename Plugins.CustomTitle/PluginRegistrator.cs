using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

[Plugin]
public class PluginRegistrator
{
    /// <summary>
    /// Common rules ship in the plug-in's content folder; each user's own rules live in a folder of
    /// their local application data.
    /// </summary>
    public PluginRegistrator(IServiceRegistry serviceRegistry, PluginContext pluginContext)
    {
        var localRulesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Plugins.CustomTitle", "Rules");
        Directory.CreateDirectory(localRulesDir);
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever(
            Environment.GetEnvironmentVariable("CUSTOMTITLE_JUMPLIST_FOLDER") ?? JumpListRecentFileRetriever.DefaultFolder,
            Environment.GetEnvironmentVariable("CUSTOMTITLE_JUMPLIST") == "on");
        serviceRegistry.RegisterInstance<IDocumentRetreiver>(
            new CustomTitleRetreiver(pluginContext.ContentDir, localRulesDir, jumpListRecentFileRetriever));
    }
}
