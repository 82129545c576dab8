/*
 * Shared name for this plugin's source type and timeline type.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}
