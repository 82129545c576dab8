/*
 * Bindable row for one Google calendar. Only IsChecked raises PropertyChanged, and only when its
 * value actually changes; changes to the other properties are not announced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// One calendar in the wizard's list; the user checks the ones the timeline shows.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;

                _isChecked = value;
                OnPropertyChanged();
            }
        }

        public string Summary { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public Brush BackgroundColor { get; set; }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Starts with an empty delegate, so OnPropertyChanged can invoke it without a null check
        /// when nobody listens.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
