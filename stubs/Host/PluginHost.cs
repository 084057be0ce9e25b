// Stand-in for the host program's plug-in loading and tracking calls (the host is not part of this
// project): plug-in classes are built by constructor injection from one shared container.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Finkit.ManicTime.Client.Plugins.TimelineSource.Panels;
using Finkit.ManicTime.Client.Plugins.TimelineSource.Panels.DataSets;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json.Linq;

namespace Host;

public class PluginHost
{
    private readonly TextWriter _output;

    public PluginHost(TextWriter output)
    {
        _output = output;
        Container = new ServiceContainer();
        var entityFactory = new TimelineEntityFactory();
        Registry = new TimelineRegistry(entityFactory);
        Container.RegisterInstance<ITimelineEntityFactory>(entityFactory);
        Container.RegisterInstance<ITimelineTypeRegistry>(Registry);
        Container.RegisterInstance<ITimelineFactory>(Registry);
        Container.RegisterInstance<ISourceTypeRegistry>(Registry);
        Container.RegisterInstance<ITranslator>(new Translator());
        Container.RegisterInstance(new GlobalAppSettings());
        Container.RegisterInstance(new TimelinesMessageClient());
        Container.RegisterInstance(new IPE());
    }

    public TimelineRegistry Registry { get; }

    public ServiceContainer Container { get; }

    /// <summary>How long a day view loader may take to report.</summary>
    public TimeSpan LoadTimeout { get; set; } = TimeSpan.FromSeconds(60);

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
                case "timeline":
                    Timeline(words[1].Split(' ', 4));
                    break;
                case "shift":
                    var shift = TimeSpan.ParseExact(words[1], @"h\:mm", CultureInfo.InvariantCulture);
                    GlobalAppSettings.DayStartShift = new DayStartShift(shift.Hours, shift.Minutes);
                    _output.WriteLine($"shift: {shift:hh\\:mm}");
                    break;
                default:
                    _output.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or KeyNotFoundException or Newtonsoft.Json.JsonException)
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

    /// <summary>
    /// Creates the timeline with its type's factory and the given properties, then lists what the
    /// type's activity fetcher gives for the days, and what its day view loader gives for them.
    /// </summary>
    private void Timeline(string[] args)
    {
        var type = args[0];
        var first = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var last = DateTime.ParseExact(args[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var timeline = Registry.TimelineFactories[type]();
        foreach (var property in JObject.Parse(args.Length > 3 ? args[3] : "{}").Properties())
            timeline.Properties[property.Name] = property.Value is JValue value ? value.Value : property.Value;

        _output.WriteLine("fetcher:");
        try
        {
            Print(Registry.ActivityFetchers[type].Enumerate(timeline, first.ToIntDate(), last.ToIntDate(), null, false).ToArray());
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        _output.WriteLine("day view:");
        var shift = (TimeSpan)GlobalAppSettings.DayStartShift;
        var done = new ManualResetEventSlim();
        Registry.DayViewLoaders[type].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            WindowsDayStartShiftHelper.AsStartDateTime(first.ToIntDate(), shift),
            WindowsDayStartShiftHelper.AsStartDateTime(last.ToIntDate() + 1, shift),
            (results, error) =>
            {
                if (error != null)
                    ApplicationLog.WriteError(error);
                if (results.TryGetValue(timeline, out var result) && result != null)
                    Print(result.Activities);
                done.Set();
            });
        if (!done.Wait(LoadTimeout))
            _output.WriteLine("day view: no answer");
    }

    private void Print(IEnumerable<Activity> activities)
    {
        foreach (var a in activities.OrderBy(a => a.StartTime).ThenBy(a => a.DisplayName))
            _output.WriteLine($"  {a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm} | {a.Group?.DisplayName} | {a.DisplayName}{(a.IsActive ? "" : " | inactive")}");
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
