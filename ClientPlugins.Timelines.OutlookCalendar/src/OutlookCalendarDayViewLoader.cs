/*
 * Loads Outlook calendar events for a day view on a worker thread and reports them per timeline
 * through the callback. BeginLoad returns at once, and the queued work walks the dictionary keys,
 * leaving the timestamp values unread. For each timeline it invokes onLoadComplete with a
 * one-entry dictionary holding that timeline's events, an empty folder array and a null third
 * argument. A failure for one timeline is logged and reported with a null result and the
 * exception, and the loop moves on to the next timeline.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var item in timelinesWithTimestamps.Keys)
                    {
                        // This inner try stops one failing timeline from halting the others, for
                        // example a key that is not an OutlookCalendarTimeline and so fails the
                        // cast.
                        try
                        {
                            var timeline = (OutlookCalendarTimeline)item;
                            Group CreateDummyRootGroup() => timelineEntityFactory.Create<Group>(timeline);
                            Activity CreateDummyActivity() => timelineEntityFactory.Create<Activity>(timeline);

                            onLoadComplete(new Timeline[] { item }.ToDictionary(a => a, a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(timeline.OutlookCalendars, timeline.UseCategories,
                                CreateDummyRootGroup, CreateDummyActivity, fromLocalTime, toLocalTime, (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift()),
                                new Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new Timeline[] { item }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only by errors outside the per-timeline handler; every key is then
                    // reported with a null result and the same exception.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
