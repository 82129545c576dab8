// Stand-in for the host application's timeline model, registries and loader interfaces: only the
// members the plugins call, with plain working behaviour.
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public int Color { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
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
        public bool IsActive { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getName;

        public TimelineType(string spec, string typeName, Func<string> getName)
        {
            Spec = spec;
            TypeName = typeName;
            _getName = getName;
        }

        public string Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => _getName();
    }

    /// <summary>
    /// A timeline as the host stores it: its settings in Properties, by name.
    /// </summary>
    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            SourceTypeName = typeName;
            GenericTypeName = genericTypeName;
        }

        public TimelineType TimelineType { get; }
        public string GenericTypeName { get; }
        public Dictionary<string, object> Properties { get; } = new();
        public object Timestamp { get; set; }
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }

        /// <summary>
        /// A stored value that is not of the asked type (as read from JSON) is converted to it.
        /// </summary>
        public T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null) return default;
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : Activity;
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceAddress);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Finkit.ManicTime.Plugins.Folders.Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Finkit.ManicTime.Plugins.Folders.Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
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

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
    }

    /// <summary>
    /// Holds what the plugins register and makes timelines and their entities from it.
    /// </summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineEntityFactory, ITimelineFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline =>
            TimelineFactories[timelineTypeName] = factory;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) where T : Activity =>
            EntityFactories[timelineTypeName] = factory;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) =>
            WizardFactories[sourceTypeName] = factory;

        public Timeline Create(string timelineTypeName, string sourceAddress)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.SourceAddress = sourceAddress;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TimelineType.TypeName, out var factory))
                return (T)(object)factory();
            return Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Client
{
    /// <summary>
    /// The host's password protection. This stand-in keeps a password as Base64 of its UTF-8 bytes.
    /// </summary>
    public class IPE
    {
        public string Decrypt(string encrypted) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }

    public class Timber
    {
        public static readonly Timber Instance = new();

        public void Error(string message, Exception exception = null) =>
            Shared.Logging.ApplicationLog.WriteError(new Exception(message, exception));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class SaveTimelineResult
    {
        public object Timestamp { get; set; }
    }

    /// <summary>
    /// Saves a timeline to the host's store; this stand-in keeps none and answers the new timestamp.
    /// </summary>
    public class TimelinesMessageClient
    {
        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken) =>
            Task.FromResult(new SaveTimelineResult { Timestamp = DateTime.UtcNow.Ticks });
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; set; } = new();

        public string this[string key] => key;
    }

    public static class Translations
    {
        public const string ADD_GOOGLE_CALENDAR_TIMELINE_WIZARD_NAME = "Wizard.AddGoogleCalendarTimeline.Name";
        public const string ADD_GOOGLE_CALENDAR_TIMELINE_WIZARD_RECOMMENDED_TITLE = "Wizard.AddGoogleCalendarTimeline.RecommendedTitle";
        public const string GOOGLE_CALENDAR_TIMELINE_DEFAULT_TITLE = "Timelines.GoogleCalendar.DefaultTitle";
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>
        /// There is no running COM server on this platform, so none is ever found.
        /// </summary>
        public static object GetActiveObject(string progId) =>
            throw new System.Runtime.InteropServices.COMException($"No running instance of {progId}");
    }
}
