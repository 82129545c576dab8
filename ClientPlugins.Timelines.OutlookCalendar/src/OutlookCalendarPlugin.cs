/*
 * Registers the calendar timeline and its data source with the host, all inside the constructor.
 * It first creates one timeline type and registers both that type and a factory that builds
 * timelines of it. It then registers the source type and attaches the day-view loader, activity
 * fetcher and wizard view-model factory to it. Each registration is keyed by the shared identifier
 * string.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// The attribute marks this class for plugin discovery; constructing it registers the calendar source.
	/// </summary>
	[Plugin]
	public class OutlookCalendarPlugin {
        /// <summary>
        /// Only the key is stored; the translator resolves it each time the display-name delegate
        /// runs.
        /// </summary>
        const string TranslationKey_Name = "ManicTime.Plugin.OutlookCalendar.Name";
        /// <summary>
        /// The source type and timeline type share one identifier string; changing either alters
        /// how stored sources and timelines are matched by name.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Passing the name as a delegate defers translation until the name is requested, and
            // multiple instances let several timelines of this type exist side by side.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                    () => translator.GetTranslation(TranslationKey_Name))
                .WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Every factory call builds a new timeline but captures the same timelineType
            // instance, and its display name falls back to the type's default.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                    () => translator.GetTranslation("Timelines.Source.OutlookCalendar"), 47)
                .WithIcon32Path("/img/icons/outlook-32.png")
                .WithGetDescription(() => translator.GetTranslation("Wizard.AddSource.Description.OutlookCalendar")));
            // These three registrations must use the same key as RegisterSourceType above to
            // attach to that source type.
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            // A Func is registered rather than an instance, so each call resolves a new view model
            // from the container.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        }
    }
}
