/*
 * Converts calendar entries into activities for the period from..to. GetEvents picks the source.
 * If the timeline's properties hold both ExchangeCalendarId and UserName, it calls
 * ExchangeCalendarService with the user name and the ExchangeCalendarId value passed through
 * decryptPassword. Otherwise, if the timeline has an access token, it calls the Office 365
 * service. Otherwise it throws. Both fetches ask for one extra day on each side of the period. The
 * CalendarItemsToActivities overload that matches the item type then drops or clips items back to
 * from..to. Each overload creates one group per call and attaches it to every activity it returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup,
        Func<Activity> getNewActivity, DateTime from, DateTime to,
        Office365CalendarService office365CalenderService,
        Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        // The lookup key is the same string that the ExchangeCalendarId accessor on the timeline
        // stores under. If only one of the two properties is present, execution falls through to
        // the access-token check.
        if (timeline.Properties.TryGetValue(nameof(ExchangeCalendarTimeline.ExchangeCalendarId),
                out var exchangeCalendarId))
        {
            if (timeline.Properties.TryGetValue("UserName", out var userName))
            {
                // The window runs from one day before from to one day after to. The conversion
                // below discards or clips anything outside the real period.
                var calendarItems = ExchangeCalendarService.GetCalendarItems((string) userName,
                    decryptPassword((string) exchangeCalendarId),
                    from.AddDays(-1),
                    to.AddDays(1));

                return CalendarItemsToActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to,
                    dayStartShift);
            }
        }

        if (timeline.AccessToken != null)
        {
            // Result blocks until the task finishes. A failure surfaces here wrapped in an
            // AggregateException.
            var result = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
            return CalendarItemsToActivities(getNewActivity, getNewGroup, result, from, to, dayStartShift);
        }

        // Reached only when neither the property pair nor an access token is present.
        throw new Exception("Either AccessToken or userName and exchangeCalendarId must be present");
    }

    /// <summary>
    /// Handles Office 365 items. The start of an all-day item is compared without local conversion,
    /// while timed items are converted to local time before they are compared with from and to.
    /// </summary>
    private static Activity[] CalendarItemsToActivities(
        Func<Activity> getNewActivity,
        Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup,
        Office365CalendarItem[] calendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var list = new List<Activity>();
        var group = getNewGroup();
        group.Color = ColorHelper.RgbValuesToColor(242, 243, 245);
        group.SourceId = "ManicTime/ExchangeCalendar";
        group.DisplayName = "ManicTime/ExchangeCalendar";
        group.DisplayKey = group.DisplayName;

        for (var i = 0; i < calendarItems.Length; ++i)
        {
            var calendarItem = calendarItems[i];
            // An all-day item is kept only when its raw start exactly equals GetShiftedTime(from,
            // dayStartShift). All-day items for other days in the widened window are skipped.
            if (calendarItem.isAllDay)
            {
                if (DayStartShiftAppSettingsExtensions.GetShiftedTime(from, dayStartShift) != calendarItem.start.dateTime)
                {
                    continue;
                }
            }

            var roughStartTime = calendarItem.start.dateTime;
            var roughEndTime = calendarItem.end.dateTime.ToLocalTime();
            var roughStartTimeLocal = roughStartTime.ToLocalTime();

            if (!calendarItem.isAllDay)
            {
                // The comparisons are strict, so touching items survive. With a period of
                // 9:00–17:00, an item from 8:00 to 9:00 is kept and clipped to the zero-length
                // span 9:00–9:00.
                if (roughStartTimeLocal > to) continue;
                if (roughEndTime < from) continue;
            }

            var activity = getNewActivity();
            activity.SourceId = calendarItem.id;
            // Subject "Standup" at "Room 1" with categories A and B gives "Standup; location: Room
            // 1; tags: A, B". An empty location or empty or null categories leaves out that part.
            activity.DisplayName = calendarItem.subject +
                                   (string.IsNullOrEmpty(calendarItem.location.displayName)
                                       ? ""
                                       : $"; location: {calendarItem.location.displayName}") +
                                   (calendarItem.categories is { } && calendarItem.categories.Count > 0
                                       ? $"; tags: {string.Join(", ", calendarItem.categories)}"
                                       : "");
            // Holds the bare subject, without the location and tag suffixes.
            activity.AdditionalData = calendarItem.subject;
            activity.Group = group;

            if (!calendarItem.isAllDay)
            {
                // Clips to the period: an item from 8:30 to 10:00 in a 9:00–17:00 period becomes
                // 9:00–10:00.
                activity.StartTime = from > roughStartTimeLocal ? from : roughStartTimeLocal;
                activity.EndTime = to < roughEndTime ? to : roughEndTime;
            }
            else
            {
                // All-day items span the whole period and are flagged active.
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = true;
            }

            list.Add(activity);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Handles legacy web-service items with the same rules, except that the start of an all-day
    /// item is converted to local time before the comparison.
    /// </summary>
    private static Activity[] CalendarItemsToActivities(
        Func<Activity> getNewActivity,
        Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup,
        CalendarItemType[] calendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var list = new List<Activity>();
        var group = getNewGroup();
        group.Color = ColorHelper.RgbValuesToColor(242, 243, 245);
        group.SourceId = "ManicTime/ExchangeCalendar";
        group.DisplayName = "ManicTime/ExchangeCalendar";
        group.DisplayKey = group.DisplayName;

        for (var i = 0; i < calendarItems.Length; ++i)
        {
            var calendarItem = calendarItems[i];

            if (calendarItem.IsAllDayEvent)
            {
                if (DayStartShiftAppSettingsExtensions.GetShiftedTime(from, dayStartShift) != calendarItem.Start.ToLocalTime())
                {
                    continue;
                }
            }

            // Timed items entirely outside the period are skipped, as in the Office 365 variant.
            if (!calendarItem.IsAllDayEvent &&
                (calendarItem.Start.ToLocalTime() > to || calendarItem.End.ToLocalTime() < from))
            {
                continue;
            }

            var activity = getNewActivity();
            // The item's ItemId.Id becomes the activity's source id.
            activity.SourceId = calendarItem.ItemId.Id;
            activity.DisplayName = calendarItem.Subject +
                                   (string.IsNullOrEmpty(calendarItem.Location)
                                       ? ""
                                       : $"; location: {calendarItem.Location}") +
                                   (calendarItem.Categories is { } && calendarItem.Categories.Length > 0
                                       ? $"; tags: {string.Join(", ", calendarItem.Categories.ToArray())}"
                                       : "");
            activity.AdditionalData = calendarItem.Subject;
            activity.Group = group;

            // Timed items are clipped to the period, as in the Office 365 variant.
            if (!calendarItem.IsAllDayEvent)
            {
                activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
            }
            else
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = true;
            }

            list.Add(activity);
        }

        return list.ToArray();
    }
}
