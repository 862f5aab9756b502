/*
 * Maps a bound value to Visibility: null, or a value whose ToString() is empty, gives Hidden and
 * anything else gives Visible, so 0 or a single space still shows.
 */
using System;
using Yahoo.Messenger.SelreVio;
using System.Windows;
using Yahoo.SharedWPF;
using System.Windows.Controls;
using Yahoo.SearchAPI;

namespace Yahoo.Messenger.Skins
{
    public class HiddenIfEmpty : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value.ToString().Length == 0)
            {
                // Hidden rather than Collapsed, so the element keeps its layout space while empty.
                return Visibility.Hidden;
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
        #endregion

        public static HiddenIfEmpty Instance = new HiddenIfEmpty();
    }
}
