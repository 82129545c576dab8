/*
 * Wizard page for adding or editing an Outlook calendar timeline. On load it lists every Outlook
 * calendar folder, pre-checks the ones an edited timeline already reads and restores that
 * timeline's UseCategories choice. On moving on it writes the checked folders and the choice to
 * the edited timeline or to a new one. It then adds or updates that timeline in the wizard state.
 * It is the only page and the last one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// The add-timeline wizard page: lists the Outlook calendar folders, the user checks some and
    /// chooses whether categories make the groups; it adds or updates the timeline. With no folder
    /// checked the timeline reads the default calendar.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITranslator _translator;
        /// <summary>
        /// Starts empty, so CanMoveToNextPage still works when reading the folders failed; the
        /// timeline then gets only the default entry.
        /// </summary>
        private OutlookCalendarModelItem[] _calendars = Array.Empty<OutlookCalendarModelItem>();
        private bool _useCategories;

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITranslator translator)
        {
            _timelineFactory = timelineFactory;
            _translator = translator;
            Name = translator.GetTranslation("Timelines.Source.OutlookCalendar");
        }

        public OutlookCalendarModelItem[] Calendars
        {
            get => _calendars;
            private set
            {
                _calendars = value;
                OnPropertyChanged(nameof(Calendars));
            }
        }

        public bool UseCategories
        {
            get => _useCategories;
            set
            {
                if (_useCategories == value) return;
                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Null when a timeline is being added or when the edited one is of another type; then
            // nothing is pre-checked and UseCategories starts false.
            var edited = State.EditedTimeline as OutlookCalendarTimeline;
            try
            {
                // An edited timeline preselects the folders it reads.
                Calendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder,
                    IsChecked = edited != null && edited.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                }).ToArray();
            }
            catch (Exception e)
            {
                // After a failure Calendars keeps its previous value, and UseCategories is still
                // restored below.
                ViewHelper.ShowError(WindowHost, e);
            }
            UseCategories = edited?.UseCategories ?? false;
        }

        public override Task<bool> CanMoveToNextPage()
        {
            var timeline = State.EditedTimeline as OutlookCalendarTimeline
                           ?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, "");
            var folders = Calendars.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToList();
            // A folder with only the translated source name and no Id set is added when no box is
            // checked; the resulting entry is the one the timeline reads as the default calendar.
            if (folders.Count == 0)
                folders.Add(new OutlookCalendarFolder { Name = _translator.GetTranslation("Timelines.Source.OutlookCalendar") });
            // The list is replaced as a whole, so unchecking a folder while editing drops it from
            // the timeline. Each entry's colour comes from RandomColorGenerator.GetRandomColor,
            // given the folder name.
            timeline.OutlookCalendars = folders.Select(folder => new OutlookCalendar
            {
                Name = folder.Name,
                OutlookCalendarId = folder.Id,
                Color = RandomColorGenerator.GetRandomColor(folder.Name)
            }).ToList();
            timeline.UseCategories = UseCategories;

            // An edited timeline is updated rather than added a second time.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
            return Task.FromResult(true);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;
    }
}
