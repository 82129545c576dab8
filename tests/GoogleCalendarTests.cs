/*
 * Tests the Google calendar timeline plugin both through the host, for day view and search, and by
 * calling GoogleCalendarImporter and CalendarEvent.FromGoogleEvent directly. Before any timeline
 * loads, the constructor seeds the plugin's content directory with stored token files: one copied
 * unchanged under the demo-timeline key, and one under the refused key with its token text swapped
 * so the server rejects it. A timeline's TimelineKey is the suffix of its token file's name, which
 * is how the refused test gets the rejected token. Each timeline shows the work and home
 * calendars.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Google.Apis.Calendar.v3.Data;
using Xunit;
using static Tests.CalendarServerFixture;

namespace Tests;

[Collection("calendar server")]
public class GoogleCalendarTests : IDisposable
{
    private const string Type = "ManicTime/GoogleCalendar";
    /// <summary>
    /// The timeline key is appended to this prefix to form each stored token file's name.
    /// </summary>
    private const string TokenFile = "Google.Apis.Auth.OAuth2.Responses.TokenResponse-";
    private readonly PluginHost _host;
    private readonly string _contentDir;

    public GoogleCalendarTests(CalendarServerFixture server)
    {
        _host = server.CreateHost();
        _contentDir = PluginHost.ContentDir(server.DataDir, "ClientPlugins.Timelines.GoogleCalendar");
        // The token file is read from the test output directory and written into the plugin's
        // content directory, where the service looks for it.
        var token = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, TokenFile + "demo-timeline"));
        File.WriteAllText(Path.Combine(_contentDir, TokenFile + "demo-timeline"), token);
        File.WriteAllText(Path.Combine(_contentDir, TokenFile + "refused"), token.Replace("google-token", "refused-token"));
    }

    private GoogleCalendarTimeline Timeline(string key = "demo-timeline") => (GoogleCalendarTimeline)_host.LoadTimeline(
        $$"""{ "Type": "{{Type}}", "TimelineKey": "{{key}}", "Properties": { "CalendarsToShowPropertyValue": [ "work", "home" ] } }""");

    public void Dispose() => _host.Dispose();

    [Fact]
    public void PluginRegistersItsTypes()
    {
        AssertRegistered(_host, Type);
        // Creating the type from the registry with an empty second argument must give an object
        // whose SourceTypeName is the type name.
        Assert.Equal(Type, _host.Registry.Create(Type, "").SourceTypeName);
    }

    [Fact]
    public void DayViewHasOneGroupPerChosenCalendar()
    {
        var (result, error) = Assert.Single(LoadDay(_host, Timeline()));
        Assert.Null(error);
        var activities = result.Values.Single().Activities;
        Assert.Equal(["Dentist", "Late show", "Offsite", "Sprint review (Room 5)"], activities.Select(a => a.DisplayName).Order());
        var groups = activities.Select(a => a.Group).Distinct().ToArray();
        // One group per chosen calendar, in the order work then home, each with its own display
        // name and colour value.
        Assert.Equal([("Work", 0xac725e), ("Home", 0xd06b64)], groups.Select(g => (g.DisplayName, g.Color)));
        var offsite = activities.Single(a => a.DisplayName == "Offsite");
        Assert.Equal((Day, Day.AddDays(1)), (offsite.StartTime, offsite.EndTime));
        // Unlike Exchange activities, no Google activity is marked active.
        Assert.All(activities, a => Assert.False(a.IsActive));
    }

    [Fact]
    public void RefusedTokenIsReportedForThatTimeline()
    {
        var timeline = Timeline("refused");
        var (result, error) = Assert.Single(LoadDay(_host, timeline));
        // The result dictionary still holds the timeline as a key but maps it to null, and the
        // refusal is found on the error's base exception.
        Assert.Null(result[timeline]);
        Assert.Contains("Unauthorized", error.GetBaseException().Message);
    }

    [Fact]
    public void SearchOverThreeDaysNewestDayFirst()
    {
        var activities = _host.Search(Timeline(), Day, Day.AddDays(2)).Select(a => a.DisplayName);
        // The exact order spans three days, newest day first; Late show appears twice because it
        // crosses midnight and is clipped into both days.
        Assert.Equal(["Market", "Retro", "Late show", "Offsite", "Late show", "Dentist", "Sprint review (Room 5)"], activities);
    }

    [Fact]
    public void ImporterClipsTimedEventsAndStretchesAllDayOnes()
    {
        // The importer is built directly over a service that reads tokens from the same content
        // directory, using the host's settings.
        var importer = new GoogleCalendarImporter(new GoogleCalendarService(_contentDir), _host.Settings);
        var activities = importer.GetEvents("demo-timeline", () => new Group(), () => new Activity(), ["work"],
            Day.AddHours(10.5), Day.AddDays(1));
        var review = activities.Single(a => a.DisplayName.StartsWith("Sprint review"));
        // With the range starting at 10:30, the timed sprint review is cut to start at 10:30 and
        // still ends at 11:00, keeping Demo as additional data; the all-day Offsite is clipped to
        // the range instead of the whole day.
        Assert.Equal((Day.AddHours(10.5), Day.AddHours(11), "Demo"), (review.StartTime, review.EndTime, review.AdditionalData));
        var offsite = activities.Single(a => a.DisplayName == "Offsite");
        Assert.Equal((Day.AddHours(10.5), Day.AddDays(1)), (offsite.StartTime, offsite.EndTime));
    }

    [Fact]
    public void EventsCrossingEitherEdgeOfTheDayAreClipped()
    {
        var importer = new GoogleCalendarImporter(new GoogleCalendarService(_contentDir), _host.Settings);
        Activity LateShow(DateTime day) => Assert.Single(importer.GetEvents("demo-timeline", () => new Group(), () => new Activity(),
            ["home"], day, day.AddDays(1)), a => a.DisplayName == "Late show");
        // The same event is queried for two adjacent days: on Day it is cut to 23:30 until
        // midnight, and on the next day it runs from midnight to 00:30.
        var (endsAfterTheDay, startsBeforeIt) = (LateShow(Day), LateShow(Day.AddDays(1)));
        Assert.Equal((Day.AddHours(23.5), Day.AddDays(1)), (endsAfterTheDay.StartTime, endsAfterTheDay.EndTime));
        Assert.Equal((Day.AddDays(1), Day.AddDays(1).AddHours(0.5)), (startsBeforeIt.StartTime, startsBeforeIt.EndTime));
    }

    [Fact]
    public void GoogleEventsBecomeAllDayOrTimedCalendarEvents()
    {
        // Date-only start and end give an all-day event from that date to the next; DateTime
        // values give a timed event that keeps its summary.
        var allDay = CalendarEvent.FromGoogleEvent(new Event
        {
            Id = "a", Start = new EventDateTime { Date = "2026-12-16" }, End = new EventDateTime { Date = "2026-12-17" }
        });
        Assert.Equal((true, Day, Day.AddDays(1)), (allDay.IsAllDay, allDay.StartTime, allDay.EndTime));
        var timed = CalendarEvent.FromGoogleEvent(new Event
        {
            Id = "t", Summary = "s", Start = new EventDateTime { DateTime = Day.AddHours(9) }, End = new EventDateTime { DateTime = Day.AddHours(10) }
        });
        Assert.Equal((false, Day.AddHours(9), Day.AddHours(10), "s"), (timed.IsAllDay, timed.StartTime, timed.EndTime, timed.Summary));
    }
}
