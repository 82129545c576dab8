/*
 * Supplies calendar activities for a timeline through the activity-fetcher contract. The
 * constructor keeps the injected entity factory, credentials, calendar service, IPE and app
 * settings in fields. Enumerate streams whatever CalendarActivities returns for the requested
 * range of day numbers.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Identity.Client;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// Only stores its arguments and checks none of them for null.
    /// </summary>
    public ExchangeCalendarActivityFetcher(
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
    /// Because this is an iterator, CalendarActivities is not called until the caller starts
    /// enumerating. It is called again each time the returned sequence is enumerated afresh, so
    /// every pass fetches anew.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate,
        int endDate, string query,
        bool matchAdditionalData)
    {
        var activities = CalendarActivities(timeline, startDate, endDate);
        foreach (var a in activities) yield return a;
    }
}
