using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Both services are singletons, so one loader and one fetcher instance serve every
        /// timeline of this type; the wizard view model is transient, fresh for each run.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }

}
