/*
 * Replaces the contact-list group header text with "Contacts" whenever the bound MainWindow has a
 * non-empty filter string, and passes the header through unchanged otherwise; it converts one way
 * only.
 */
using System;
using Yahoo.Messenger.SelreVio;
using System.Windows;
using Yahoo.SharedWPF;
using System.Windows.Controls;
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.Skins
{
    public class BuddyListGroupNameConverter : DependencyObject, System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// A dependency property, so the window can be supplied by a XAML binding as well as
        /// through the constructor; with no window set, every value passes through.
        /// </summary>
        public static readonly DependencyProperty MainWindowProperty = DependencyProperty.Register("MainWindow", typeof(MainWindow), typeof(BuddyListGroupNameConverter),
            new UIPropertyMetadata(null));

        public MainWindow MainWindow
        {
            get { return (MainWindow)GetValue(MainWindowProperty); }
            set { SetValue(MainWindowProperty, value); }
        }

        public BuddyListGroupNameConverter()
        {
        }

        public BuddyListGroupNameConverter(MainWindow win)
        {
            MainWindow = win;
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // FilterString is read at each conversion rather than tracked, so the header reflects
            // the filter as of the binding's last update.
            if (MainWindow != null && !String.IsNullOrEmpty(MainWindow.FilterString))
            {
                return "Contacts";
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}
