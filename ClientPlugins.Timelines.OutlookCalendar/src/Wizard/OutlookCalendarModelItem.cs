/*
 * Bindable wrapper pairing a calendar folder with a checked flag; each setter raises
 * PropertyChanged under its own name through CallerMemberName, and only when the value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // Returning on an equal value keeps bindings from getting redundant change
                // notifications.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                OnPropertyChanged();
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return _outlookCalendarFolder; }
            set
            {

                if (this._outlookCalendarFolder == value)
                    return;

                _outlookCalendarFolder = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts with an empty delegate so OnPropertyChanged can invoke it without a null check
        /// when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
