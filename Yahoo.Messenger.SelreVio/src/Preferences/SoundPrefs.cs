/*
 * Per-user sound preference group, shown in the preferences window. Because it derives from
 * DiabloUserPreferenceGroupBase, PreferencesController reloads or resets it when the signed-in
 * user changes.
 */
using System.Configuration;
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    [System.Configuration.SettingsGroupName("Sounds")]
    public class SoundPrefs : DiabloUserPreferenceGroupBase
    {
        public static SoundPrefs Instance = new SoundPrefs();

        protected SoundPrefs()
        {
        }

        public override bool ShowInPreferencesWindow
        {
            get
            {
                return true;
            }
        }

        #region Public user scoped settings
        /// <summary>
        /// Sounds are on unless the user turns them off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("true")]
        public bool SoundsEnabled
        {
            get
            {
                return (bool)this["SoundsEnabled"];
            }
            set
            {
                this["SoundsEnabled"] = value;
            }
        }
        #endregion
    }
}
