/*
 * Holds an error message for a pop-up and closes it. Setting ErrorString raises PropertyChanged,
 * so the XAML text block bound to it by element name shows the new text. Both button click
 * handlers set IsOpen to false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Skins
{
    /// <summary>
    /// Interaction logic for GenericErrorControl.xaml
    /// </summary>
    public partial class GenericErrorControl : Yahoo.Messenger.SelreVio.PopupControl, INotifyPropertyChanged
    {
        protected void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private string _errString = string.Empty;
        public GenericErrorControl()
        {
            this.InitializeComponent();
        }

        public string ErrorString
        {
            get
            {
                return _errString;
            }

            set
            {
                _errString = value;
                // Raised on every set, even when the value is unchanged; the string must match the
                // property name for the binding to refresh.
                RaisePropertyChanged("ErrorString");
            }
        }

        public void OnOk(object sender, EventArgs e)
        {
            this.IsOpen = false;
        }

        protected void OnCancel(object sender, System.Windows.RoutedEventArgs e)
        {
            base.IsOpen = false;
        }
    }
}
