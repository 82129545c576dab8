/*
 * Registers the plugin's services with the dependency-injection container. The calendar service is
 * built here from the plugin's content directory. The container constructs the fetcher, loader and
 * importer as singletons. The timeline wizard view model is transient, so each resolution gets a
 * new instance.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
