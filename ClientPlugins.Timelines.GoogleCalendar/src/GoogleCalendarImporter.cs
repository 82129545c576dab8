/*
 * Turns calendars fetched from the Google Calendar service into host activities for one requested
 * range. Each calendar gets one new group object, which every activity built from it shares. Timed
 * events outside the day-shifted range are dropped and kept ones are clipped to the range. All-day
 * events are stretched over the whole range, and every activity is marked inactive.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(
            GoogleCalendarService googleCalendarService,
            GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Blocks on the service task through Result. ToArray forces every lazy per-calendar query
        /// to run before the method returns.
        /// </summary>
        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            return
                googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(CalendarGroupToActivities)
                .ToArray();

            IEnumerable<Activity> CalendarGroupToActivities(CalendarGroup x)
            {
                // A group is created as soon as the calendar is visited, so a calendar with no
                // kept events still takes a group from the factory.
                var activityGroup = createGroup();
                activityGroup.DisplayName = x.Title;
                activityGroup.DisplayKey = activityGroup.DisplayName;
                activityGroup.Color = x.Color;
                activityGroup.SourceId = x.Id;
                // Read once per calendar and used only by the range filter. The clipping below
                // compares the raw from, to and event times.
                var shift = globalAppSettings.GetSnapshot().GetDayStartShift();
                // All-day events skip the range check; timed events must end after the shifted
                // start of from and start before the shifted start of to, so those that cross
                // either edge are kept and clipped.
                return
                    from calendarEvent in x.CalendarEvents
                    where calendarEvent.IsAllDay || (
                        DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime) > @from.AsStartDate(shift) &&
                        DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime) < to.AsStartDate(shift))
                    select EventsToActivity(calendarEvent);

                Activity EventsToActivity(CalendarEvent calendarEvent)
                {
                    var item = createActivity();
                    item.SourceId = calendarEvent.Id;
                    // The summary "Standup" with the location "Room 4" gives "Standup (Room 4)". A
                    // null or empty location leaves just the summary.
                    item.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location)
                                           ? ""
                                           : $" ({calendarEvent.Location})");
                    item.AdditionalData = calendarEvent.Description;
                    item.Group = activityGroup;
                    if (calendarEvent.IsAllDay)
                    {
                        // All-day events ignore their own dates and cover the whole requested
                        // range.
                        item.StartTime = from;
                        item.EndTime = to;
                    }
                    else
                    {
                        // Clips the event to the range: with from 09:00, to 12:00 and an event
                        // from 08:30 to 10:00, the activity runs from 09:00 to 10:00.
                        item.StartTime = from > calendarEvent.StartTime ? from : calendarEvent.StartTime;
                        item.EndTime = to < calendarEvent.EndTime ? to : calendarEvent.EndTime;
                    }

                    item.IsActive = false;
                    return item;
                }
            }
        }
    }
}
