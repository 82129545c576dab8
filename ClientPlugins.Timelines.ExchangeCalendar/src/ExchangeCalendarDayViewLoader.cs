/*
 * Loads calendar activities for the day view inside a queued work item and reports them through a
 * callback. For each timeline it calls CalendarActivities over the day-number range of the
 * requested local times. It wraps each activity array in a DayViewLoadResult with no folders, then
 * invokes onLoadComplete once with either the result dictionary or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Newtonsoft.Json;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalenderService,
        IPE ipe,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _ipe = ipe;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// All fetching and the callback happen inside the delegate given to
    /// ThreadHelper.QueueUserWorkItem, so BeginLoad itself fetches nothing.
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(delegate
        {
            Dictionary<Timeline, DayViewLoadResult> result;
            try
            {
                var activitiesPerTimeline = new Dictionary<Timeline, Activity[]>();
                // Keys are copied once so both loops walk the same timelines, and the second loop
                // finds an entry in activitiesPerTimeline for each one.
                var timelines = timelinesWithTimestamps.Keys.ToArray();
                foreach (var timeline in timelines)
                {
                    // Both ends become whole day numbers, so the time of day is not passed on:
                    // 09:00 to 17:00 on one day gives equal start and end numbers.
                    var activities = CalendarActivities(timeline, fromLocalTime.ToDayNumber(),
                        toLocalTime.ToDayNumber());
                    // ToArray forces a possibly lazy sequence, so fetch errors are thrown here
                    // inside the try rather than later by whoever reads the result.
                    activitiesPerTimeline[timeline] = activities.ToArray();
                }

                // Results are built only after every timeline has been fetched, so a failure on
                // any timeline yields no partial result.
                result = new Dictionary<Timeline, DayViewLoadResult>();
                foreach (var timeline in timelines)
                    result[timeline] = new DayViewLoadResult(activitiesPerTimeline[timeline],
                        new Folder[0], null);
            }
            catch (AggregateException aggregateException)
            {
                // Flatten unwraps nested AggregateExceptions, so each underlying failure is logged
                // with its own exception rather than with the wrapper.
                foreach (var innerException in aggregateException.Flatten().InnerExceptions)
                    Timber.Instance.Error("Could not load calendar activities", exception: innerException);

                onLoadComplete(null, aggregateException.Flatten());
                return;
            }
            catch (Exception exception)
            {
                // Other exceptions go to the callback unlogged, with a null result.
                onLoadComplete(null, exception);
                return;
            }

            // Called outside the try, so an exception thrown by the callback is not reported
            // through it a second time.
            onLoadComplete(result, null);
        });
    }
}
