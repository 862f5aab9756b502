/*
 * The skin's general settings group, registered with the PreferencesController when the
 * preferences popup first opens. It holds no setting yet, so it is not shown there.
 */
using System.Configuration;
using Yahoo.Messenger.SelreVio.Preferences;

namespace Yahoo.Messenger.Skins.Preferences
{
    [SettingsGroupName("General")]
    public class GeneralPrefs : DiabloUserPreferenceGroupBase
    {
        public static GeneralPrefs Instance = new GeneralPrefs();

        protected GeneralPrefs()
        {
        }

        public override bool ShowInPreferencesWindow
        {
            get { return false; }
        }
    }
}
