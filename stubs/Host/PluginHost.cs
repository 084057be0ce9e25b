// Stand-in for the host program's plug-in loading and tracking calls (the host is not part of this
// project): plug-in classes are built by constructor injection from one shared container.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Host;

public class PluginHost
{
    private readonly TextWriter _output;

    public PluginHost(TextWriter output)
    {
        _output = output;
        Container = new ServiceContainer();
    }

    public ServiceContainer Container { get; }

    /// <summary>Builds every [Plugin] class of the plug-in assemblies in the folder.</summary>
    public void LoadPlugins(string folder)
    {
        foreach (var path in Directory.GetFiles(folder, "*Plugins.*.dll").OrderBy(p => p))
        {
            var assembly = Assembly.LoadFrom(path);
            var context = new PluginContext(assembly.GetName().Name, folder);
            foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                try
                {
                    Container.Build(type, new ConstructorParameter(typeof(PluginContext), context));
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }
    }

    /// <summary>Runs one command line; false once the program is to stop.</summary>
    public bool Execute(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    return true;
                case "quit":
                    return false;
                case "document":
                    Document(words[1].Split(' ', 3));
                    break;
                default:
                    _output.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException)
        {
            _output.WriteLine("usage: " + e.Message);
        }

        return true;
    }

    private void Document(string[] args)
    {
        var process = new ActiveProcess { ProcessName = args[0], ProcessId = int.Parse(args[1]) };
        foreach (var provider in Container.GetAllInstances<IApplicationStatusProvider>())
            _output.WriteLine("status: " + provider.GetApplicationStatus(process, IntPtr.Zero));

        var application = new ApplicationInfo { ProcessName = args[0], ProcessId = process.ProcessId, WindowTitle = args.Length > 2 ? args[2] : "" };
        var document = Container.GetAllInstances<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? int.MaxValue)
            .Select(r => Ask(r, application))
            .FirstOrDefault(d => d != null);
        _output.WriteLine(document == null
            ? "document: none"
            : $"document: {document.DocumentType} | {document.DocumentGroupName} | {document.DocumentName}");
    }

    private static DocumentInfo Ask(IDocumentRetreiver retriever, ApplicationInfo application)
    {
        try
        {
            return retriever.GetDocument(application);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return null;
        }
    }

    /// <summary>Types whose base classes need the desktop runtime (the wizard views) are passed over.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
    }
}
