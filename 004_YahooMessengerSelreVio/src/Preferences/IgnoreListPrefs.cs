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
        		SessionManager.Current.setBlockNonFriends(value);
                this["BlockAllNonFriends"] = value; 
            }
        }

        public YMAOManaged.UserCollection IgnoreList
        {
            get
            {
                return SessionManager.Current.getIgnoreList();
            }
        }
        #endregion
    }
}
