/*
 * Registers the plugin's services with the container. Authentication, credentials, calendar
 * service, day-view loader and activity fetcher are single shared instances. The add-timeline view
 * model is transient, so each request builds a new one.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
    }
}
