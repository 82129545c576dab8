/*
 * Lists a Google Calendar timeline's activities one day at a time, starting from endDate and
 * working back to startDate. For each day it asks the importer for that timeline's events between
 * the shifted start of the day and the shifted start of the next day. It yields them latest end
 * time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAdditionalData)
    {
        // The configured day start shift moves each day's boundaries away from midnight.
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
        // Throws InvalidCastException if the timeline is not a GoogleCalendarTimeline.
        var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;

        // Both ends are inclusive and walked backwards: startDate 5 and endDate 7 visit 7, 6, 5.
        // If startDate is greater than endDate, nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            // Because this is an iterator, the importer runs one day at a time as the caller
            // iterates, not when Enumerate is called.
            var events = googleCalendarImporter.GetEvents(
                googleCalendarTimeline.TimelineKey,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                googleCalendarTimeline.CalendarsToShow,
                date.AsStartDateTime(dayStartShift),
                (date + 1).AsStartDateTime(dayStartShift));

            // Sorting within each day, combined with the backward day loop, keeps the whole
            // sequence ordered from latest to earliest.
            foreach (var item in events.OrderByDescending(a => a.EndTime))
            {
                yield return item;
            }
        }
    }
}
