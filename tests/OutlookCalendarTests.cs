/*
 * Tests the Outlook calendar plugin on its own PluginHost over a temporary data directory, without
 * the calendar server, and tests OutlookGroups' default-group and category lookup directly. The
 * day-view test expects every import to fail and checks that each timeline still gets its own
 * report, and that search throws.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Example;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;
using static Tests.CalendarServerFixture;

namespace Tests;

public class OutlookCalendarTests : IDisposable
{
    private const string Type = "ManicTime/OutlookCalendar";
    /// <summary>
    /// A fresh temporary directory per test instance, deleted recursively in Dispose only after the
    /// host has been disposed.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("outlook-host").FullName;
    private readonly PluginHost _host;

    public OutlookCalendarTests() => _host = new PluginHost(_dataDir, new Dictionary<string, object>());

    private Timeline Timeline() => _host.LoadTimeline($$"""{ "Type": "{{Type}}", "Properties": { "UseCategories": true } }""");

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_dataDir, true);
    }

    [Fact]
    public void PluginRegistersItsTypes()
    {
        AssertRegistered(_host, Type);
        Assert.True(((OutlookCalendarTimeline)Timeline()).UseCategories);
    }

    [Fact]
    public void EachTimelineWhoseImportFailsIsReportedWithItsException()
    {
        var (first, second) = (Timeline(), Timeline());
        var reports = new List<(Dictionary<Timeline, DayViewLoadResult> Result, Exception Error)>();
        // Set to two because the callback must fire once per timeline; the lock guards the list
        // against callbacks arriving on other threads, and the wait gives up after thirty seconds.
        var done = new CountdownEvent(2);
        _host.Registry.DayViewLoaders[Type].BeginLoad(new Dictionary<Timeline, object> { [first] = null, [second] = null },
            Day, Day.AddDays(1), (result, error) =>
            {
                lock (reports) reports.Add((result, error));
                done.Signal();
            });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        // Reports come back in the order the timelines were passed, each keyed by one timeline,
        // with a null result and a non-null error.
        Assert.Equal([first, second], reports.Select(r => r.Result.Keys.Single()));
        Assert.All(reports, r => Assert.Null(r.Result.Values.Single()));
        Assert.All(reports, r => Assert.NotNull(r.Error));
        Assert.ThrowsAny<Exception>(() => _host.Search(Timeline(), Day, Day).ToArray());
    }

    private static Group Group(string name) => new() { DisplayName = name };

    [Fact]
    public void SetDefaultGroupReplacesThePreviousDefault()
    {
        var groups = new OutlookGroups { Group("Red") };
        var (first, second) = (Group("Calendar A"), Group("Calendar B"));
        groups.SetDefaultGroup(first);
        // The second call replaces the first default instead of adding to it, and the category
        // group stays ahead of the default.
        groups.SetDefaultGroup(second);
        Assert.Equal(["Red", "Calendar B"], groups.Select(g => g.DisplayName));
        Assert.Same(second, groups.DefaultGroup);
    }

    [Fact]
    public void GetGroupPicksTheFirstKnownCategoryElseTheDefault()
    {
        var red = Group("Red");
        var groups = new OutlookGroups { red, Group("Blue") };
        // Without a default group, GetGroup throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));
        var calendar = Group("Calendar");
        groups.SetDefaultGroup(calendar);
        // Only the first comma-separated category is used, after trimming, and it must match a
        // DisplayName exactly, case included; an unknown first category, an empty string or a
        // different case falls back to the default.
        Assert.Same(red, groups.GetGroup(" Red , Blue"));
        Assert.Same(calendar, groups.GetGroup("Green, Red"));
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup("red"));
    }
}
