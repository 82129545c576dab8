/*
 * Command-line driver for PluginHost. It reads --data and --set options anywhere in the arguments,
 * builds the host and runs one command. types lists what the plugins registered, and document maps
 * lines of tab-separated process name and window title from standard input to documents. dayview
 * prints a timeline's activities for one day, and search prints those fetched for a date range.
 * The exit code is 0 on success, 1 when loading reported an error and 2 for a usage error.
 */
using System.Globalization;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// The host's part, from the command line:
//   [--data DIR] [--set NAME=VALUE]... types | document | dayview TIMELINE.json YYYY-MM-DD | search TIMELINE.json FROM TO
var settings = new Dictionary<string, object>();
var dataDir = Path.Combine(Path.GetTempPath(), "plugin-host-data");
var rest = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    // Each option consumes the argument after it; all other arguments keep their order in rest.
    if (args[i] == "--data") dataDir = Path.GetFullPath(args[++i]);
    else if (args[i] == "--set")
    {
        // Splits on the first '=' only, so --set A=b=c stores "b=c" under A as a string.
        var pair = args[++i].Split('=', 2);
        settings[pair[0]] = pair[1];
    }
    else rest.Add(args[i]);
}

if (rest.Count == 0)
{
    Console.Error.WriteLine("usage: [--data DIR] [--set NAME=VALUE]... types | document | dayview TIMELINE.json YYYY-MM-DD | search TIMELINE.json FROM TO");
    return 2;
}

// The host's log goes to standard error.
System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener(true));
using var host = new PluginHost(dataDir, settings);
switch (rest[0])
{
    case "types":
        foreach (var type in host.Registry.TimelineTypes.Values) Console.WriteLine($"timeline type: {type.TypeName}");
        foreach (var source in host.Registry.SourceTypes.Values) Console.WriteLine($"source type: {source.Name}");
        foreach (var (name, loader) in host.Registry.DayViewLoaders) Console.WriteLine($"day view loader: {name}: {loader.GetType().Name}");
        foreach (var (name, fetcher) in host.Registry.ActivityFetchers) Console.WriteLine($"activity fetcher: {name}: {fetcher.GetType().Name}");
        foreach (var name in host.Registry.WizardFactories.Keys) Console.WriteLine($"add-timeline wizard: {name}");
        foreach (var retreiver in host.DocumentRetreivers) Console.WriteLine($"document retriever: {retreiver.GetType().Name}");
        return 0;
    case "document":
        // Each input line gets its own process id and window handle, starting at 1000 and rising
        // by one per line.
        var processId = 1000;
        while (Console.ReadLine() is { } line)
        {
            var columns = line.Split('\t', 2);
            var application = new ApplicationInfo
            {
                ProcessName = columns[0], WindowTitle = columns.Length > 1 ? columns[1] : "", ProcessId = processId, WindowHandle = processId++
            };
            // The first retriever that returns a document wins, in the order the assemblies were
            // loaded.
            var document = host.DocumentRetreivers.Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
            Console.WriteLine(document == null ? "(none)" : $"document: {document.DocumentName}\tgroup: {document.DocumentGroupName}");
        }
        return 0;
    case "dayview":
        var failed = false;
        var day = ParseDate(rest[2]);
        // The callback may run more than once, and failed stays true once any report carried an
        // error.
        await host.LoadDay(host.LoadTimeline(File.ReadAllText(rest[1])), day, (result, error) =>
        {
            // A report may carry both an error and results; its results are still printed below.
            if (error != null)
            {
                failed = true;
                Console.WriteLine($"error: {error.GetBaseException().Message}");
            }
            // As the day view shows them: what starts within the day.
            foreach (var activity in result?.Values.Where(r => r != null).SelectMany(r => r.Activities) ?? [])
                if (activity.StartTime < host.DayStart(day.AddDays(1)))
                    Print(activity);
        });
        return failed ? 1 : 0;
    case "search":
        try
        {
            // Errors raised while the activities are being enumerated are caught here too, after
            // earlier activities have already been printed.
            foreach (var activity in host.Search(host.LoadTimeline(File.ReadAllText(rest[1])), ParseDate(rest[2]), ParseDate(rest[3])))
                Print(activity);
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"error: {e.GetBaseException().Message}");
            return 1;
        }
    default:
        Console.Error.WriteLine($"unknown command {rest[0]}");
        return 2;
}

// Accepts exactly yyyy-MM-dd; anything else throws FormatException, which is caught only in the
// search command.
static DateTime ParseDate(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

// When Group is null the brackets stay empty.
static void Print(Activity a) =>
    Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}  [{a.Group?.DisplayName}]  {a.AdditionalData}");
