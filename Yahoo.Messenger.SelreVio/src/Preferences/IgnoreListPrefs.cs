/*
 * Per-user ignore settings shown in the preferences window. The block-non-friends flag is
 * forwarded to the session as it is set. The ignore list is not stored here; it is read live from
 * SessionManager.Current.
 */
using System.Configuration;
using YMAOManaged;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    [System.Configuration.SettingsGroupName("IgnoreList")]
    public class IgnoreListPrefs : DiabloUserPreferenceGroupBase
    {
        public static IgnoreListPrefs Instance = new IgnoreListPrefs();

        protected IgnoreListPrefs()
        {
        }

        public override bool ShowInPreferencesWindow
        {
            get
            {
            	return true;
            }
        }
        #region User-scoped settings

        [UserScopedSetting, DefaultSettingValue("false")]
        public bool BlockAllNonFriends 
        { 
            get 
            { 
                return (bool)this["BlockAllNonFriends"];
            } 
            set 
            { 
        		// The session is told before the value is stored, so if this call throws, the
        		// stored flag stays unchanged.
        		SessionManager.Current.setBlockNonFriends(value);
                this["BlockAllNonFriends"] = value; 
            }
        }

        /// <summary>
        /// Read when the Preferences window shows it; from then on it is announced again each time
        /// someone is ignored or stops being ignored.
        /// </summary>
        public YMAOManaged.UserCollection IgnoreList
        {
            get
            {
                // The flag makes the handler attach only once, on the first read, and it is never
                // detached.
                if (!_watchingIgnoreList)
                {
                    _watchingIgnoreList = true;
                    SessionManager.Current.UserPropertyChanged += (s, e) =>
                    {
                        if (e.propName == "isIgnored")
                            OnPropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("IgnoreList"));
                    };
                }
                // Each read asks the session for a fresh list; nothing is cached here.
                return SessionManager.Current.getIgnoreList();
            }
        }
        private bool _watchingIgnoreList = false;
        #endregion
    }
}
