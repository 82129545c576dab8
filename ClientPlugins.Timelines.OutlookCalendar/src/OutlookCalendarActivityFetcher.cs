/*
 * Lists Outlook calendar events as activities for a range of day numbers, newest first. Each day
 * from endDate back to startDate becomes a time window shifted by the configured day start. The
 * events in that window are read through OutlookCalendarImporter.GetEvents, sorted by descending
 * end time and yielded one day at a time.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            // Read once per enumeration, so every day in the range uses the same shift even if the
            // settings change while the caller is still iterating.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            // Counting down keeps the whole sequence newest first: for endDate 5 and startDate 3
            // the days are 5, 4, 3, and if startDate is greater than endDate nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                OutlookCalendarTimeline ocTimeline = (OutlookCalendarTimeline)timeline;
                Group CreateDummyRootGroup() => timelineEntityFactory.Create<Group>(ocTimeline);
                Activity CreateDummyActivity() => timelineEntityFactory.Create<Activity>(ocTimeline);
                foreach (var ocEvent in OutlookCalendarImporter.GetEvents(ocTimeline.OutlookCalendars,
                    ocTimeline.UseCategories, CreateDummyRootGroup, CreateDummyActivity,
                    WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan)dayStartShift), WindowsDayStartShiftHelper.AsStartDateTime(date + 1, (TimeSpan)dayStartShift),
                    (TimeSpan)dayStartShift).OrderByDescending(a => a.EndTime))
                {
                    yield return ocEvent;
                }
            }
        }
    }
}
