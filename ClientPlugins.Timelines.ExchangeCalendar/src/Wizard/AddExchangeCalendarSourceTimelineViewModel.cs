/*
 * Wizard page that signs in to Office 365 when the user moves on. Only if that works does it
 * create an Exchange calendar timeline, put the credentials on it and add it to the wizard state.
 * It is the only page and the last one.
 */
using System;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// The add-timeline wizard page: signs in to Office 365 and adds a timeline that carries the
    /// credentials.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365CalendarService _calendarService;
        private readonly ITimelineFactory _timelineFactory;

        public AddExchangeCalendarSourceTimelineViewModel(Office365Authentication authentication,
            Office365CalendarService calendarService, ITimelineFactory timelineFactory, ITranslator translator)
        {
            _authentication = authentication;
            _calendarService = calendarService;
            _timelineFactory = timelineFactory;
            Name = translator.GetTranslation("Timelines.Source.ExchangeCalendar");
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
        }

        /// <summary>
        /// If authentication throws, the error is shown and false keeps the wizard on this page
        /// with the state unchanged. IsRefreshing is cleared in finally on both paths, so the busy
        /// flag does not stay set.
        /// </summary>
        public override async Task<bool> CanMoveToNextPage()
        {
            try
            {
                IsRefreshing = true;
                await _authentication.AuthenticateAsync();
            }
            catch (Exception e)
            {
                ViewHelper.ShowError(WindowHost, e);
                return false;
            }
            finally
            {
                IsRefreshing = false;
            }

            // Reached only after AuthenticateAsync has completed without error. The cast relies on
            // the factory creating an ExchangeCalendarTimeline for this type name.
            var timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "");
            _calendarService.SetCredentialsOnTimeline(timeline);
            State.AddTimeline(timeline);
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;
    }
}
