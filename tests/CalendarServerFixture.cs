/*
 * Runs one CalendarServer for a test collection, on a loopback port that is free at start-up, and
 * copies its settings into environment variables so that hosts made by CreateHost reach it;
 * Dispose stops the server and deletes the shared temporary data directory.
 */
using System.Net;
using System.Net.Sockets;
using Example;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests;

/// <summary>
/// The stand-in calendar server on a free port, with the address settings pointing at it.
/// </summary>
public sealed class CalendarServerFixture : IDisposable
{
    private readonly CalendarServer.CalendarServer _server;

    public CalendarServerFixture()
    {
        // Port 0 makes the OS pick a free port, and the listener is stopped at once so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new CalendarServer.CalendarServer(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"), port);
        foreach (var (name, value) in _server.Settings) Environment.SetEnvironmentVariable(name, value);
        DataDir = Directory.CreateTempSubdirectory("calendar-host").FullName;
    }

    public string DataDir { get; }

    public PluginHost CreateHost() => new(DataDir, new Dictionary<string, object>());

    public static readonly DateTime Day = new(2026, 12, 16);

    public static List<(Dictionary<Timeline, DayViewLoadResult> Result, Exception Error)> LoadDay(PluginHost host, Timeline timeline)
    {
        var reports = new List<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        // Every (result, error) pair the callback reports is kept in order; the wait is bounded at
        // 30 seconds, and the list is returned as it is then, possibly empty.
        host.LoadDay(timeline, Day, (result, error) => reports.Add((result, error))).Wait(TimeSpan.FromSeconds(30));
        return reports;
    }

    /// <summary>
    /// The timeline type, source type, day view loader, activity fetcher and wizard factory of a plugin.
    /// </summary>
    public static void AssertRegistered(PluginHost host, string type)
    {
        Assert.Contains(type, host.Registry.TimelineTypes.Keys);
        Assert.Contains(type, host.Registry.SourceTypes.Keys);
        Assert.Contains(type, host.Registry.DayViewLoaders.Keys);
        Assert.Contains(type, host.Registry.ActivityFetchers.Keys);
        Assert.Contains(type, host.Registry.WizardFactories.Keys);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(DataDir, true);
    }
}

/// <summary>
/// xUnit builds one CalendarServerFixture for all test classes in this collection, so the server
/// starts once for all of them.
/// </summary>
[CollectionDefinition("calendar server")]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>;
