/*
 * Converts between a StatusMessage and the string shown for it in WPF bindings. Convert reads the
 * message's StatusText. ConvertBack searches the lists behind the status menu's list box for a
 * message with exactly that text. Two dependency properties let markup attach a StatusMessages
 * list and a StatusMenu to the converter.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.StatusMenuControl
{
    [ValueConversion(typeof(StatusMessage), typeof(string))]
    public class StatusMenuItemConverter : DependencyObject, IValueConverter
    {
        #region Data Properties

        public static readonly DependencyProperty TheDataProperty =
            DependencyProperty.Register("TheData", typeof(StatusMessages), typeof(StatusMenuItemConverter),
                new UIPropertyMetadata(null));

        public StatusMessages TheData
        {
            get { return (StatusMessages)GetValue(TheDataProperty); }
            set { SetValue(TheDataProperty, value); }
        }

        public static readonly DependencyProperty TheStatusMenuProperty =
            DependencyProperty.Register("TheStatusMenu", typeof(StatusMenu), typeof(StatusMenuItemConverter),
                new UIPropertyMetadata(null));

        public StatusMenu TheStatusMenu
        {
            get { return (StatusMenu)GetValue(TheStatusMenuProperty); }
            set { SetValue(TheStatusMenuProperty, value); }
        }

        #endregion

        #region IValueConverter Members

        /// <summary>
        /// Anything that is not a StatusMessage, null included, yields an empty string rather than
        /// null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            StatusMessage statusMessage = value as StatusMessage;
            string s = "";

            if (statusMessage != null)
            {
                s = statusMessage.StatusText;
            }

            return s;
        }

        /// <summary>
        /// Returns null for non-string input, when StatusMenu.TheMenu is null, or when no message's
        /// text matches.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as string;
            if (s == null) return null;

            StatusMessage result = null;

            // The lookup goes through the static StatusMenu.TheMenu, not through the TheStatusMenu
            // property set on this converter.
            StatusMenu smCtrl = StatusMenu.TheMenu;
            if (smCtrl != null)
            {
                CompositeCollection lbItemSource = smCtrl._listBox.ItemsSource as CompositeCollection;
                CollectionContainer container = null;
                ListCollectionView collection = null;
                StatusMessages statusMessages = null;

                // Only CollectionContainer entries whose collection is a ListCollectionView over a
                // StatusMessages list are searched; other items of the composite source are
                // skipped.
                foreach (object item in lbItemSource)
                {
                    container = item as CollectionContainer;
                    if (container != null)
                    {
                        collection = container.Collection as ListCollectionView;

                        if (collection != null)
                        {
                            statusMessages = collection.SourceCollection as StatusMessages;

                            if (statusMessages != null)
                            {
                                foreach (StatusMessage sm in statusMessages)
                                {
                                    // Matching is exact and case-sensitive. The break leaves only
                                    // the inner loop, so a match in a later container replaces one
                                    // found earlier.
                                    if (sm.StatusText == s)
                                    {
                                        result = sm;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
