// Stand-in for the host's timeline model, its registries and factories (the host program is not
// part of this project): plain in-memory registries keyed by timeline or source type name.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        public TimelineType(string spec, string typeName, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public string Spec { get; }
        public string TypeName { get; }
        public Func<string> GetDefaultDisplayName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }
    }

    /// <summary>A timeline keeps its plug-in settings in Properties, as loaded from JSON or set in code.</summary>
    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            DisplayName = getDefaultDisplayName(this);
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string DisplayName { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public object Timestamp { get; set; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public TimelineWhen When { get; } = new();

        public string TimelineKey
        {
            get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
            set => Properties[nameof(TimelineKey)] = value;
        }

        /// <summary>The value under the key as T, converting what came from JSON; T's default when absent.</summary>
        protected T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            return (value as JToken ?? JToken.FromObject(value)).ToObject<T>();
        }
    }

    public class TimelineWhen
    {
        public TimelineDay Day { get; } = new();
    }

    public class TimelineDay
    {
        public DayStartShift StartShift => GlobalAppSettings.DayStartShift;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : class;
    }

}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string displayName);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string AdditionalData { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, Finkit.ManicTime.Plugins.Folders.Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public IEnumerable<Activity> Activities { get; }
        public Finkit.ManicTime.Plugins.Folders.Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int priority)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Priority = priority;
        }

        /// <summary>A source type that is offered by default; it comes first.</summary>
        public SourceType(string name, Func<string> getDisplayName, bool isDefault)
            : this(name, getDisplayName, isDefault ? 0 : int.MaxValue)
        {
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Priority { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    using Finkit.ManicTime.Client.ActivityTimelines;

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> factory);
    }
}

namespace Finkit.ManicTime.Client.Plugins.TimelineSource.Panels.DataSets
{
    /// <summary>Makes groups and activities for a timeline with the factories its type registered.</summary>
    public class TimelineEntityFactory : ITimelineEntityFactory
    {
        public ConcurrentDictionary<(string, Type), Func<object>> EntityFactories { get; } = new();

        /// <summary>An entity that the timeline's type registered a factory for, else a plain one.</summary>
        public T Create<T>(Timeline timeline) where T : class =>
            EntityFactories.TryGetValue((timeline.TypeName, typeof(T)), out var factory)
                ? (T)factory()
                : Activator.CreateInstance<T>();
    }
}

namespace Finkit.ManicTime.Client.Plugins.TimelineSource.Panels
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Client.Plugins.TimelineSource.Panels.DataSets;
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

    /// <summary>The host's registries of timeline types, their factories and their sources, by name.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ITimelineFactory, ISourceTypeRegistry
    {
        private readonly TimelineEntityFactory _entityFactory;

        public TimelineRegistry(TimelineEntityFactory entityFactory)
        {
            _entityFactory = entityFactory;
        }

        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        public ConcurrentDictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline =>
            TimelineFactories[timelineTypeName] = factory;

        /// <summary>The factory serves every entity type it makes, and their base types (a SingleGroupActivity is an Activity).</summary>
        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : class
        {
            for (var type = typeof(T); type != typeof(object); type = type.BaseType)
                _entityFactory.EntityFactories[(timelineTypeName, type)] = factory;
        }

        public Timeline Create(string timelineTypeName, string displayName)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.DisplayName = displayName;
            return timeline;
        }

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> factory) =>
            AddTimelineViewModelFactories[sourceTypeName] = factory;
    }
}

namespace Finkit.ManicTime.Client
{
    public class SaveTimelineResult
    {
        public SaveTimelineResult(object timestamp)
        {
            Timestamp = timestamp;
        }

        public object Timestamp { get; }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Keeps saved timelines by their key; each save gets a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long _timestamp;

        public ConcurrentDictionary<Timeline, Timeline> SavedTimelines { get; } = new();

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            SavedTimelines[timeline] = timeline;
            return Task.FromResult(new SaveTimelineResult(Interlocked.Increment(ref _timestamp)));
        }
    }
}
