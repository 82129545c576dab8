/*
 * Registers every piece of the Exchange calendar plugin inside the constructor, with all
 * dependencies arriving as parameters. It defines and registers a timeline type that allows
 * multiple instances. It adds factories for the timeline and for its entities. It registers a
 * source type with its help topic, icon and description. It then attaches the day-view loader, the
 * activity fetcher and the add-timeline wizard factory to that source type. All registrations use
 * the constant names, so the lookups elsewhere must use the same strings.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// This translation key is read through a lambda, so the text is fetched whenever TimelineType
    /// invokes it, not at registration.
    /// </summary>
    private const string TranslationId = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(TranslationId))
            .WithAllowMultipleInstances();
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each new timeline receives the same registered TimelineType. Its default display name
        // comes from that type.
        timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(timelineType,
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                timeline => timeline.TimelineType.GetDefaultDisplayName()
            ));
        // Entities on this timeline type are created as SingleGroupActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterSourceType(new SourceType(
            ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            () => translator.GetTranslation("Timelines.Source.ExchangeCalendar"),
            48
        ).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("/img/icons/outlook-32.png")
            .WithGetDescription(() => translator.GetTranslation("Wizard.AddSource.Description.ExchangeCalendar")));
        // The loader, the fetcher and the view-model factory below are all keyed by the same
        // SourceTypeName.
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            exchangeCalendarActivityFetcher);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);
    }
}
