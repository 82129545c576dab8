/*
 * Exercises the Exchange calendar timeline plugin through a PluginHost made by the shared calendar
 * server fixture, loading timelines from JSON and checking day-view load reports and search
 * results. Two credential shapes are built: a Graph timeline carrying an access token, and an EWS
 * timeline carrying a user name with a Base64-encoded password in ExchangeCalendarId. xUnit makes
 * a new instance per test, so every test gets a fresh host that Dispose releases, and the
 * collection attribute keeps these tests from running in parallel with others sharing the server.
 */
using Example;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;
using static Tests.CalendarServerFixture;

namespace Tests;

[Collection("calendar server")]
public class ExchangeCalendarTests(CalendarServerFixture server) : IDisposable
{
    private const string Type = "ManicTime/ExchangeCalendar";
    private readonly PluginHost _host = server.CreateHost();

    private const string GraphTimeline =
        """{ "Type": "ManicTime/ExchangeCalendar", "Properties": { "AccessToken": "graph-token", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [] } }""";

    /// <summary>
    /// The password is UTF-8 encoded and then Base64 encoded into ExchangeCalendarId; more is
    /// spliced raw into the Properties object, so it must start with a comma, as in
    /// StoredPasswordIsUsedBeforeAToken.
    /// </summary>
    private static string EwsTimeline(string password, string more = "") =>
        $$"""{ "Type": "ManicTime/ExchangeCalendar", "Properties": { "UserName": "alice@example.com", "ExchangeCalendarId": "{{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password))}}" {{more}} } }""";

    private Timeline Timeline(string json) => _host.LoadTimeline(json);

    public void Dispose() => _host.Dispose();

    [Fact]
    public void PluginRegistersItsTypes()
    {
        AssertRegistered(_host, Type);
    }

    /// <summary>
    /// Shared check for the Graph and EWS paths: exactly one report without error and a single
    /// timeline in the result.
    /// </summary>
    private static void AssertDayOf16th(List<(Dictionary<Timeline, Finkit.ManicTime.Client.Views.DayView.DayViewLoadResult> Result, Exception Error)> reports)
    {
        var (result, error) = Assert.Single(reports);
        Assert.Null(error);
        // Only activities starting before midnight are counted, so items returned for later days
        // don't affect the exact name list below.
        var activities = result.Values.Single().Activities.Where(a => a.StartTime < Day.AddDays(1)).ToArray();
        Assert.Equal(["Holiday", "Release night", "Standup; location: Room 2; tags: Red, Blue"], activities.Select(a => a.DisplayName).Order());
        var holiday = activities.Single(a => a.DisplayName == "Holiday");
        // The all-day Holiday must span the whole day and be active, and Release night must run
        // from 23:00 to midnight.
        Assert.Equal((Day, Day.AddDays(1), true), (holiday.StartTime, holiday.EndTime, holiday.IsActive));
        var late = activities.Single(a => a.DisplayName == "Release night");
        Assert.Equal((Day.AddHours(23), Day.AddDays(1)), (late.StartTime, late.EndTime));
        Assert.All(activities, a => Assert.Equal("ManicTime/ExchangeCalendar", a.Group.DisplayName));
    }

    [Fact]
    public void DayViewThroughGraph() => AssertDayOf16th(LoadDay(_host, Timeline(GraphTimeline)));

    [Fact]
    public void DayViewThroughEws() => AssertDayOf16th(LoadDay(_host, Timeline(EwsTimeline("secret"))));

    [Fact]
    public void StoredPasswordIsUsedBeforeAToken() =>
        AssertDayOf16th(LoadDay(_host, Timeline(EwsTimeline("secret", ", \"AccessToken\": \"bad\", \"ValidUntilUtc\": \"2099-01-01T00:00:00Z\", \"SerializedTokenCache\": []"))));

    [Fact]
    public void WrongPasswordReportsTheRefusal()
    {
        var (result, error) = Assert.Single(LoadDay(_host, Timeline(EwsTimeline("wrong"))));
        Assert.Null(result);
        // A refused password gives a null result and an error whose message contains the HTTP
        // status 401.
        Assert.Contains("401", error.Message);
    }

    [Fact]
    public void TimelineWithoutCredentialsReportsTheImporterError()
    {
        var (_, error) = Assert.Single(LoadDay(_host, Timeline("""{ "Type": "ManicTime/ExchangeCalendar" }""")));
        Assert.Equal("Either AccessToken or userName and exchangeCalendarId must be present", error.Message);
    }

    [Fact]
    public void RefusedTokenIsReportedOnceFlattened()
    {
        var (result, error) = Assert.Single(LoadDay(_host, Timeline(GraphTimeline.Replace("graph-token", "bad"))));
        Assert.Null(result);
        // The refusal must arrive as an AggregateException holding exactly one inner exception,
        // not wrapped twice.
        var inner = Assert.Single(Assert.IsType<AggregateException>(error).InnerExceptions);
        Assert.Contains("Unauthorized", inner.Message);
    }

    [Fact]
    public void SearchOverThreeDaysNewestDayFirst()
    {
        var activities = _host.Search(Timeline(GraphTimeline), Day, Day.AddDays(2)).ToArray();
        // Results come day by day with the newest day first: the first three belong to the last
        // day of the range, six come in total, and the final one falls on Day.
        Assert.Equal(["Planning", "Release night", "Review"], activities.Take(3).Select(a => a.DisplayName).Order());
        Assert.Equal(6, activities.Length);
        Assert.Equal(new DateTime(2026, 12, 18), activities[0].StartTime.Date);
        Assert.Equal(Day, activities[^1].StartTime.Date);
    }

    [Fact]
    public void EwsItemsOutsideTheDayAreLeftOut()
    {
        var activities = _host.Search(Timeline(EwsTimeline("secret")), Day.AddDays(2), Day.AddDays(2)).ToArray();
        // With start and end both two days after Day, only Planning comes back, so EWS items from
        // other days are filtered out.
        Assert.Equal("Planning", Assert.Single(activities).DisplayName);
    }
}
