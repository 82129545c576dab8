/*
 * Loads Google Calendar events for day-view timelines on a background work item, so BeginLoad
 * returns before any loading happens. Each timeline is fetched on its own for the same local time
 * range. Its result is reported through a separate onLoadComplete call holding a one-entry
 * dictionary. A failure in one timeline is reported for that timeline alone, and the loop goes on
 * to the next.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
    {
        // onLoadComplete is invoked on the worker thread, not on the caller's thread.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // A timeline that is not a GoogleCalendarTimeline fails this cast and goes
                        // to the per-timeline catch.
                        var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
                        var activities = googleCalendarImporter.GetEvents(
                            googleCalendarTimeline.TimelineKey,
                            () => timelineEntityFactory.Create<Group>(timeline),
                            () => timelineEntityFactory.Create<Activity>(timeline),
                            googleCalendarTimeline.CalendarsToShow,
                            fromLocalTime,
                            toLocalTime);

                        // The result carries the imported activities, an empty folder array and
                        // null as its third value. A null exception signals success.
                        onLoadComplete(
                            new[] { timeline }.ToDictionary(a => a, _ =>
                                (DayViewLoadResult?)new DayViewLoadResult(activities, Array.Empty<Folder>(), null)),
                            null);
                    }
                    catch (Exception ex)
                    {
                        // Also reached if the success callback itself throws; the same timeline is
                        // then reported again with a null result and that exception.
                        onLoadComplete(
                            new[] { timeline }.ToDictionary(a => a, _ =>
                                (DayViewLoadResult?)null),
                            ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached if the per-timeline catch's own callback throws. Every timeline is then
                // reported with a null result, including any already reported.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ =>
                    (DayViewLoadResult?)null), ex);
            }
        });
    }
}
