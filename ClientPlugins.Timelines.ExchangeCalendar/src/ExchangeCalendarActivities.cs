using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Calendar activities of a timeline for a range of day numbers, newest day first, each day from
/// its shifted start to the next day's; serves both the day view loader and the activity fetcher.
/// </summary>
internal static class ExchangeCalendarActivities
{
    internal static IEnumerable<Activity> Get(Timeline timeline, int startDate, int endDate,
        ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
        Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
    {
        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
        // The credentials stored with the timeline are the ones the calendar service signs in with.
        if (exchangeTimeline.AccessToken != null)
            credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
        for (var date = endDate; date >= startDate; date--)
        {
            foreach (var activity in ExchangeCalendarImporter.GetEvents(exchangeTimeline,
                         () => timelineEntityFactory.Create<Group>(timeline),
                         () => timelineEntityFactory.Create<Activity>(timeline),
                         date.AsStartDateTime(dayStartShift), (date + 1).AsStartDateTime(dayStartShift),
                         office365CalenderService, ipe.Decrypt, (TimeSpan)dayStartShift))
                yield return activity;
        }
    }
}

public partial class ExchangeCalendarActivityFetcher
{
    private IEnumerable<Activity> CalendarActivities(Timeline timeline, int startDate, int endDate) =>
        ExchangeCalendarActivities.Get(timeline, startDate, endDate, _timelineEntityFactory, _credentials,
            _office365CalenderService, _ipe, _globalAppSettings);
}

public partial class ExchangeCalendarDayViewLoader
{
    private IEnumerable<Activity> CalendarActivities(Timeline timeline, int startDate, int endDate) =>
        ExchangeCalendarActivities.Get(timeline, startDate, endDate, _timelineEntityFactory, _credentials,
            _office365CalenderService, _ipe, _globalAppSettings);
}
