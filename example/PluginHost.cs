/*
 * Hosts the plugin assemblies outside the application. The constructor stores the data folder in
 * the settings, sets the day-start shift from them and loads each assembly in PluginAssemblies in
 * turn. Each load gives the plugin its own service collection holding shared host objects
 * (settings, Registry, message client) and runs its configurators. It then builds an Autofac
 * container and resolves the plugin's [Plugin] classes. LoadTimeline, LoadDay and Search later use
 * what was registered in the shared Registry, and Dispose releases every container.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Example;

/// <summary>
/// Does the host's part: loads each plugin assembly, runs its service configurator, builds its
/// container, constructs its [Plugin] classes, and then calls what they registered.
/// </summary>
public sealed class PluginHost : IDisposable
{
    public static readonly string[] PluginAssemblies = ["Plugins.CustomTitle", "ClientPlugins.Timelines.ExchangeCalendar",
        "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar"];

    /// <summary>
    /// One container per loaded assembly, kept so Dispose can release the single instances each one
    /// built.
    /// </summary>
    private readonly List<IContainer> _containers = new();
    private readonly string _dataDir;

    public PluginHost(string dataDir, Dictionary<string, object> settings)
    {
        _dataDir = dataDir;
        // The data folder enters the settings before GlobalAppSettings is built from them, so
        // plugins read it like any other setting; the caller's dictionary is changed too.
        settings[GlobalAppSettings.DataDirName] = dataDir;
        Settings = new GlobalAppSettings(settings);
        // Set once from the settings, before any assembly is loaded.
        DateTimeHelper.CurrentShift = (TimeSpan)Settings.GetSnapshot().GetDayStartShift();
        foreach (var name in PluginAssemblies)
            Load(Assembly.Load(name));
    }

    public GlobalAppSettings Settings { get; }
    public PluginRegistry Registry { get; } = new();
    public TimelinesMessageClient MessageClient { get; } = new();
    public List<object> Plugins { get; } = new();
    public List<IDocumentRetreiver> DocumentRetreivers { get; } = new();

    public static string ContentDir(string dataDir, string assemblyName) => Path.Combine(dataDir, "Plugins", assemblyName);

    private void Load(Assembly assembly)
    {
        var name = assembly.GetName().Name!;
        // ContentDir becomes <dataDir>/Plugins/<assembly name>, e.g.
        // <temp>/plugin-host-data/Plugins/Plugins.CustomTitle; AssemblyDir is the folder the
        // assembly file was loaded from.
        var context = new PluginContext
        {
            AssemblyDir = Path.GetDirectoryName(assembly.Location),
            ContentDir = ContentDir(_dataDir, name),
            Spec = name
        };
        var services = new ServiceCollection();
        services.AddSingleton(context);
        services.AddSingleton(Settings);
        services.AddSingleton<ITranslator>(new Translator());
        // One Registry object serves all four interfaces and is shared by every plugin. Types
        // registered through one interface are therefore the ones the factory interfaces create.
        services.AddSingleton<ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<ITimelineEntityFactory>(Registry);
        services.AddSingleton<ITimelineFactory>(Registry);
        services.AddSingleton(new IPE());
        services.AddSingleton(MessageClient);
        // Each configurator adds to the same collection. A type with a parameterless constructor
        // is created with it; otherwise the PluginContext is passed, and a type taking neither
        // makes Activator throw.
        foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var configurator = type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type)
                : Activator.CreateInstance(type, context);
            ((IServiceConfigurator)configurator!).ConfigureServices(services);
        }

        var builder = new ContainerBuilder();
        builder.Populate(services);
        // Every [Plugin] class becomes a single instance and is resolved right after the build, so
        // its constructor runs during loading. A missing dependency throws and ends the host
        // constructor.
        var pluginTypes = LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null).ToArray();
        foreach (var type in pluginTypes)
            builder.RegisterType(type).SingleInstance();
        var container = builder.Build();
        _containers.Add(container);
        foreach (var type in pluginTypes)
            Plugins.Add(container.Resolve(type));
        // Adds every IDocumentRetreiver this container resolves; an assembly registering none adds
        // nothing.
        DocumentRetreivers.AddRange(container.Resolve<IEnumerable<IDocumentRetreiver>>());
    }

    /// <summary>
    /// The types that load here: the WPF views do not, as WPF does not run on this platform.
    /// </summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // Entries for types that failed to load are null, and OfType drops them.
            return e.Types.OfType<Type>();
        }
    }

    /// <summary>
    /// A timeline as the host stores it: {"Type": timeline type name, "Properties": {...}, ...}.
    /// </summary>
    public Timeline LoadTimeline(string json)
    {
        // The Type field chooses which registered timeline type is created. PopulateObject then
        // fills it from the same JSON, and Json.NET by default ignores members the timeline does
        // not declare.
        var timeline = Registry.Create((string)JObject.Parse(json)["Type"], null);
        JsonConvert.PopulateObject(json, timeline);
        return timeline;
    }

    /// <summary>
    /// The registered day view loader for one day, from its shifted start to the next day's; each
    /// report of the loader is handed on.
    /// </summary>
    public Task LoadDay(Timeline timeline, DateTime day, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onReport)
    {
        var done = new TaskCompletionSource();
        // The loader is looked up by the timeline's source type name, so an unregistered one
        // throws KeyNotFoundException. The task completes at the first report, and later reports
        // still reach onReport.
        Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            DayStart(day), DayStart(day.AddDays(1)),
            (result, error) =>
            {
                onReport(result, error);
                done.TrySetResult();
            });
        return done.Task;
    }

    public DateTime DayStart(DateTime day) => day.ToDayNumber().AsStartDateTime(Settings.GetSnapshot().GetDayStartShift());

    /// <summary>
    /// Both bounds become day numbers, so only whole days reach the fetcher and the times of from
    /// and to are dropped.
    /// </summary>
    public IEnumerable<Activity> Search(Timeline timeline, DateTime from, DateTime to) =>
        Registry.ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, from.ToDayNumber(), to.ToDayNumber(), null, false);

    public void Dispose()
    {
        foreach (var container in _containers) container.Dispose();
    }
}
