/*
 * Holds a line name and an opened flag for one combo box entry. Each setter raises PropertyChanged
 * with its property's name, so bound WPF controls refresh. The two-argument constructor goes
 * through the setters, but no handler can be attached yet, so it raises nothing.
 */
using System.ComponentModel;

namespace PowerPhone.Helper
{
    public class ComboBoxLineItems : INotifyPropertyChanged
    {
        private string _lineName;
        private bool _isOpened;

        public ComboBoxLineItems() { }

        public ComboBoxLineItems(string lineName, bool isOpened)
        {
            LineName = lineName;
            IsOpened = isOpened;
        }

        public string LineName
        {
            get
            {
                return _lineName;
            }
            set
            {
                _lineName = value;
                NotifyPropertyChanged("LineName");
            }
        }

        public bool IsOpened
        {
            get
            {
                return _isOpened;
            }
            set
            {
                _isOpened = value;
                NotifyPropertyChanged("IsOpened");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers, a setter only stores the value. A setter raises the event even
            // when the value is unchanged.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
