/*
 * Observable list of preference groups, so bound views see each group as
 * PreferencesController.RegisterGroup adds it.
 */
using Yahoo.Shared;
using System.Windows;
using System.Xml.Serialization;

using YMAOManaged;
using Yahoo.SharedWPF;
using System.Collections.ObjectModel;
using System.Windows.Markup;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    public class PreferenceGroupsCollection : ObservableCollection<PreferenceGroupBase>
    {
        public PreferenceGroupsCollection()
        {
        }
    }
}
