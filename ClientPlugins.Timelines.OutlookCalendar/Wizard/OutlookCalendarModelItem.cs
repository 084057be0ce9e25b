/*
 * Pairs an Outlook calendar folder with a checked flag for data binding. Each setter stores the
 * value and raises PropertyChanged only when the new value differs from the current one.
 */
using System.ComponentModel;
using ClientPlugins.Timelines.OutlookCalendar;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool isChecked;
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Returning early on an equal value avoids sending a change notification when
                // nothing changed.
                if (isChecked == value)
                    return;
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        private OutlookCalendarFolder outlookCalendarFolder;
        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => outlookCalendarFolder;
            set
            {
                if (outlookCalendarFolder == value)
                    return;
                outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The event starts with an empty delegate, so PropertyChanged can be invoked with no null
        /// check even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
