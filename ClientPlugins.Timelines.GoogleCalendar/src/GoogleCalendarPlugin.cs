/*
 * Registers the Google Calendar timeline with the host application, entirely from the constructor,
 * which keeps no state afterwards. It first adds a timeline type that allows several instances and
 * a factory for timelines of that type. It then adds a matching source type with help and
 * description text. Finally it attaches the day-view loader, activity fetcher and add-timeline
 * wizard factory, all keyed by the source type name.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Source and timeline type share one name; both serve as identifiers, so changing either
        /// breaks matching with existing data.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string DescriptionResource = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // Both names are passed as delegates, so the translator is called whenever the host
            // asks for the text rather than once here.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                    () => translator.GetTranslation(DescriptionResource))
                .WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Every timeline the factory creates shares the single timelineType built above and
            // takes its default display name from it.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName,
                () => new GoogleCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                    () => translator.GetTranslation("Timelines.Source.GoogleCalendar"), 49)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithGetDescription(() => translator.GetTranslation("Wizard.AddSource.Description.GoogleCalendar")));
            // These three registrations are keyed by SourceTypeName, so they attach to the source
            // type registered just above.
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        }
    }
}
