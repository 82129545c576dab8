/*
 * Runs a one-page wizard that adds a Google Calendar timeline or edits an existing one. For a new
 * timeline, the user starts sign-in through AuthorizeCommand. Credentials are requested under a
 * fresh per-wizard key, and the calendar list is fetched under that key. On finish, the checked
 * calendars are saved to a timeline whose TimelineKey is that same key. For an edited timeline,
 * the list is loaded at view load under the saved TimelineKey, and sign-in stays disabled. Errors
 * go through the Error property, which shows them and drives ConnectionSuccessful for the bound
 * view.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using Finkit.ManicTime.Client.Main.Views;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Shared.Helpers;
    using Google.Apis.Auth.OAuth2;
    using System.ComponentModel;
    using System.Threading;
    using Finkit.ManicTime.Common.Core;
    using Finkit.ManicTime.Common.Localization;
    using Finkit.ManicTime.Plugins.Timelines;

    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Key for both credential and calendar-list requests of a new timeline; UpdateTimeline
        /// stores it as TimelineKey, so an edited timeline later loads its calendars under the same
        /// key.
        /// </summary>
        private readonly string instanceGuid = Guid.NewGuid().ToString();

        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService svc;

        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] googleCalendars;
        private bool googleCalendarsVisible;
        /// <summary>
        /// Non-null only after a sign-in that returned credentials; UpdateTimeline and
        /// ConnectionSuccessful use it to tell whether a new timeline may be saved.
        /// </summary>
        private UserCredential creds;
        /// <summary>
        /// Exists only while a sign-in is running; OnCancel relies on it being null otherwise.
        /// </summary>
        private CancellationTokenSource cts;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.svc = googleCalendarService;
            this.Name = Translation.Current[Translations.ADD_GOOGLE_CALENDAR_TIMELINE_WIZARD_NAME];
            this.Title = Translation.Current[Translations.ADD_GOOGLE_CALENDAR_TIMELINE_WIZARD_NAME];
            this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
            this.AuthorizeCommand = new DelegateCommand(this.OnAuthorize);
        }

        public async override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Sign-in is offered only when adding; an edited timeline keeps the key it was created
            // with.
            var isEditable = this.State.EditedTimeline==null;

            if (this.State.EditedTimeline != null)
            {
                this.Title = !String.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                    ? this.State.EditedTimeline.DisplayName
                    : Translation.Current[Translations.ADD_GOOGLE_CALENDAR_TIMELINE_WIZARD_RECOMMENDED_TITLE];
                // The method is async void, so a failure here would not reach any caller; it is
                // caught and shown through Error.
                try
                {
                    await this.LoadCalendars();
                }
                catch (Exception ex)
                {
                    this.Error = ex;
                }
            }

            this.AuthorizeCommand.CanExecute = isEditable;
        }

        private async void OnAuthorize()
        {
            try
            {
                this.IsRefreshing = true;
                this.ShowCancelButton = true;
                // An earlier failed attempt's error is cleared, so a sign-in that now succeeds
                // shows as successful.
                this.error = null;

                // A new source for each attempt, because the finally block below drops the
                // previous one.
                this.cts = new CancellationTokenSource();
                await this.CheckConnectionStatus(this.cts.Token);

            }
            catch (OperationCanceledException)
            {
                // do nothing
            }
            catch (Exception ex)
            {
                // Dropping credentials after a failure makes ConnectionSuccessful false and makes
                // UpdateTimeline refuse to add a timeline.
                this.creds = null;
                this.Error = ex;
            }
            finally
            {
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                this.cts = null;
            }

            // after AUTH is done, refresh calendar list
            try
            {
                // Only with credentials: after a failed or cancelled sign-in the key has no stored
                // token, and listing would start a new sign-in that cannot be cancelled.
                if (this.creds != null)
                    await this.LoadCalendars();
            }
            catch (Exception ex)
            {
                this.Error = ex;
            }

            // Raised explicitly because clearing the error through the field at the start of
            // sign-in sent no change notification.
            this.OnPropertyChanged("ConnectionSuccessful");
            this.ConnectionStatusVisible = true;
        }

        private async Task<bool> CheckConnectionStatus(CancellationToken cancellationToken)
        {
            this.creds = await this.svc.GetCredentialsAsync(this.instanceGuid, cancellationToken); 
            return this.creds != null;
        }

        /// <summary>
        /// Adds the Google timeline to the plugin, or updates the edited one; returns false when it
        /// cannot be saved yet or nothing was chosen.
        /// </summary>
        private bool UpdateTimeline()
        {
            // Hidden first so that the status panel only reappears when saving fails for lack of a
            // selection.
            this.ConnectionStatusVisible = false;

            // Adding without a completed sign-in returns false silently, leaving the wizard open.
            if (this.State.EditedTimeline == null && this.creds==null)
            {
                return false;
            }

            var timeline = this.State.EditedTimeline != null
                ? (GoogleCalendarTimeline) this.State.EditedTimeline
                : (GoogleCalendarTimeline) this.timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "");

            if (this.State.EditedTimeline == null)
            {
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = "";
                // The same key the credentials and calendar list were requested under, so
                // LoadCalendars can find them when this timeline is edited.
                timeline.TimelineKey = this.instanceGuid;
            }

            timeline.DisplayName = !String.IsNullOrEmpty(this.Title)
                ? this.Title
                : Translation.Current[Translations.GOOGLE_CALENDAR_TIMELINE_DEFAULT_TITLE];

            timeline.UpdateInterval = TimeSpan.FromMinutes(1);

            // selection for saving is explicit
            var selection = (this.CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(x => x.IsChecked).ToArray();

            if (!selection.Any())
            {
                this.Error = new ArgumentException("No calendar selected.");
                this.ConnectionStatusVisible = true;
                return false;
            }
            
            timeline.CalendarsToShow = selection.Select(x => x.Id).ToArray();

            if (this.State.EditedTimeline == null)
            {
                this.State.AddTimeline(timeline);
            }
            else
            {
                this.State.UpdateTimeline(timeline); 
            }

            return true;
        }

        #region Wizard implementation

        private async Task LoadCalendars()
        {
            var timeline = (GoogleCalendarTimeline) this.State.EditedTimeline;

            if (timeline == null)
            {
                // A new timeline has no saved selection, so the list is shown as the service
                // returns it.
                this.CalendarList = await this.svc.GetCalendarList(this.instanceGuid);
            }
            else
            {
                this.CalendarList = await this.svc.GetCalendarList(timeline.TimelineKey);

                // existing config selection => preselect
                if (timeline.CalendarsToShow != null)
                {
                    // Ticks exactly the saved ids; the others, which arrive checked, are unticked.
                    this.CalendarList.Each(x =>
                    {
                        x.IsChecked = timeline.CalendarsToShow.Contains(x.Id);
                    });
                }
            }

            // Set only after a successful fetch; if a call above throws, the list stays hidden.
            this.CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The work starts off the UI thread, but Dispatcher.Invoke runs UpdateTimeline
            // synchronously on the UI thread, because it sets bound properties and changes the
            // wizard state. Its result becomes the page's answer.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(this.UpdateTimeline));
        }
        
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // With no further page and IsLastPage true, finishing is decided only by
            // CanMoveToNextPage.
            return null;
        }
        public override bool IsLastPage => true;

        #endregion Wizard implementation

        #region Html data binding

        public DelegateCommand AuthorizeCommand { get; private set; }

        public string Title
        {
            get { return this.title; }
            set
            {
                if (this.title == value)
                {
                    return;
                }
                this.title = value;
                this.OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return this.connectionStatusVisible; }
            set
            {
                if (this.connectionStatusVisible == value)
                {
                    return;
                }
                this.connectionStatusVisible = value;              
                this.OnPropertyChanged("ConnectionStatusVisible");
                // ConnectionSuccessful is re-raised too, so the view re-reads it whenever the
                // status panel is shown or hidden.
                this.OnPropertyChanged("ConnectionSuccessful");
            }
        }

        public Exception Error
        {
            get { return this.error; }
            set
            {
                if (this.error == value) return;
                this.error = value;

                this.OnPropertyChanged("ConnectionSuccessful");
                // Every new distinct value, including null, is passed to ShowError; assigning the
                // same exception again shows nothing.
                ViewHelper.ShowError(this.WindowHost, this.error);
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return this.googleCalendars; }
            set
            {
                if (this.googleCalendars == value)
                {
                    return;
                }
                this.googleCalendars = value;
                this.OnPropertyChanged("CalendarList");
            }
        }

        public bool CalendarListVisible
        {
            get { return this.googleCalendarsVisible; }
            set
            {
                if (this.googleCalendarsVisible == value)
                {
                    return;
                }
                this.googleCalendarsVisible = value;
                this.OnPropertyChanged("CalendarListVisible");
            }
        }

        public bool ConnectionSuccessful
        {
            // For example, editing with no error gives true; adding after a failed sign-in gives
            // false, because creds was cleared and Error is set.
            get { return (this.State.EditedTimeline != null || this.creds != null) && this.Error == null; }
        }

        #endregion Html data binding

        #region Wizard Infrastructure

        protected override void OnCancel()
        {
            // When no sign-in is running, cts is null and this override does nothing. During
            // sign-in it cancels the pending credential request, which OnAuthorize absorbs as
            // OperationCanceledException, and then asks the host to close the wizard.
            if (this.cts != null)
            {
                this.cts.Cancel();
                // send cancel  request to main window to close the wizard  
                this.OnCloseRequested(MessageButtons.Cancel);
            }
        }
        #endregion
    }
}
